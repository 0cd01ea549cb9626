/*
 * Shows a mission trigger as a name label only, coloured through the trigger's GetColor and sized
 * 21 for a main mission or 18 otherwise.
 */
using UnityEngine;
using TMPro;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class MissionGenericDetailController : MissionTriggerDetailController
    {
        [SerializeField]
        private TextMeshProUGUI labelText = null;

        protected override void SetAsMainMission(bool isMainMission)
        {
            labelText.fontSize = isMainMission ? 21 : 18;
        }

        protected override void Refresh(MissionTrigger missionTrigger)
        {
            labelText.text = missionTrigger.Name;

            labelText.color = missionTrigger.GetColor(labelText.color);
        }
    }
}
