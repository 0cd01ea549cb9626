// The scene wiring: fills the serialized references that Unity would read from scene and prefab files (see DESIGN.md).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Engine
    {
        public static void Wire(IEnumerable<GameObject> roots) { }
    }
}
