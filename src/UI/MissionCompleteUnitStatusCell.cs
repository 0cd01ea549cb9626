/*
 * Shows one squad member on the mission-complete screen with a portrait, full name, survived or
 * killed description and a killed icon. The killed flag is supplied by the caller rather than
 * worked out here, and Configure refreshes every part from it.
 */
using UnityEngine;
using TMPro;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class MissionCompleteUnitStatusCell : FadeAndScalePanel
    {
        [SerializeField]
        private UnitPortrait unitPortrait = null;

        [SerializeField]
        private TextMeshProUGUI unitNameText = null;

        [SerializeField]
        private TextMeshProUGUI unitStateDescriptionText = null;

        [SerializeField]
        private GameObject killedIcon = null;

        [SerializeField]
        private TextMeshEffector killedTextEffector = null;

        public bool IsKilled { get; private set; }

        private Unit unit;

        public Unit Unit{ get{ return unit; } }

        public void Configure(Unit unit, bool isKilled)
        {
            this.unit = unit;

            IsKilled = isKilled;

            UpdatePortrait();

            UpdateNameAndDescription();

            UpdateKilledIcon();
        }

        /// <summary>
        /// Each update step returns early when the unit or its UI reference is null, leaving the
        /// previous display in place.
        /// </summary>
        private void UpdatePortrait()
        {
            if(unit == null || unitPortrait == null)
            {
                return;
            }

            unitPortrait.SetPortrait(unit, null);
        }

        private void UpdateNameAndDescription()
        {
            if(unit == null || unitNameText == null || unitStateDescriptionText == null)
            {
                return;
            }

            unitNameText.text = unit.FullName;

            unitStateDescriptionText.text = IsKilled ? Game.GetUIString("missionCompleteUnitStateKilled") : Game.GetUIString("missionCompleteUnitStateSurvived");

            // This sits behind the text null checks, so the killed effect only changes when both
            // text fields are assigned. The icon below is updated regardless.
            killedTextEffector.SetEnabled(IsKilled);
        }

        private void UpdateKilledIcon()
        {
            killedIcon.SetActive(IsKilled);
        }
    }
}
