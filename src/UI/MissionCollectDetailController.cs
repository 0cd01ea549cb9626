/*
 * Shows a mission trigger as a coloured name label beside an "X/Y" progress readout, with both
 * texts at size 21 for a main mission and 18 otherwise.
 */
using UnityEngine;
using TMPro;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class MissionCollectDetailController : MissionTriggerDetailController
    {
        [SerializeField]
        private TextMeshProUGUI labelText = null;

        [SerializeField]
        private TextMeshProUGUI progressText = null;

        protected override void SetAsMainMission(bool isMainMission)
        {
            labelText.fontSize = isMainMission ? 21 : 18;

            progressText.fontSize = isMainMission ? 21 : 18;
        }

        protected override void Refresh(MissionTrigger missionTrigger)
        {
            labelText.text = missionTrigger.Name;

            labelText.color = missionTrigger.GetColor(labelText.color);

            // Progress reads as current over target. For example, X = 3 and Y = 5 give "3/5".
            progressText.text = string.Format("{0}/{1}", missionTrigger.X, missionTrigger.Y);

            progressText.color = missionTrigger.GetColor(progressText.color);
        }
    }
}
