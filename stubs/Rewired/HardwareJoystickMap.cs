// Stand-in for Rewired.Data.Mapping.HardwareJoystickMap: the asset naming a joystick model by its hardware Guid.
using System;
using UnityEngine;

namespace Rewired.Data.Mapping
{
    public class HardwareJoystickMap : ScriptableObject
    {
        [SerializeField] string guid;
        public Guid Guid => Guid.TryParse(guid, out var g) ? g : Guid.Empty;
    }
}
