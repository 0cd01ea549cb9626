/*
 * A defeat panel built on AnimatingPanel that adds a serialized close button and button group,
 * both exposed to other code as read-only properties.
 */
using Peltetix.SRRW.Engine;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class CombatDefeatController : AnimatingPanel
    {
        [Header("Combat Defeat Controller")]
        [SerializeField] private NavigableButton closeButton = null;
        [SerializeField] private NavigableButtonGroup buttonGroup = null;
        public NavigableButton CloseButton => closeButton;
        public NavigableButtonGroup ButtonGroup => buttonGroup;
    }
}
