/*
 * Fills a timed-trigger row with the trigger's name, colour and the day and hour it fires, and
 * uses larger text for main-mission rows.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class MissionTimedEventDetailController : MissionTriggerDetailController
    {
        [SerializeField] private TextMeshProUGUI labelText;
        [SerializeField] private TextMeshProUGUI timeText;

        protected override void SetAsMainMission(bool isMainMission)
        {
            labelText.fontSize = isMainMission ? 21 : 18;
            timeText.fontSize = isMainMission ? 21 : 18;
        }

        protected override void Refresh(MissionTrigger missionTrigger)
        {
            labelText.text = missionTrigger.Name;
            labelText.color = missionTrigger.GetColor(labelText.color);
            timeText.color = missionTrigger.GetColor(timeText.color);

            // TimeElapsed triggers carry their own day and hour. Other types store days in X and
            // hours in Y, which are summed to hours and split again so hours of 24 or more roll
            // into days: X=2, Y=30 gives 78 hours, shown as DAY 3 . 6:00.
            if (missionTrigger.Type == MissionTrigger.TriggerType.TimeElapsed)
            {
                timeText.text = $"@ DAY {missionTrigger.TriggerDay} . {missionTrigger.TriggerHour}:00";
                return;
            }

            int timeAsHours = (missionTrigger.X * 24) + missionTrigger.Y;
            timeText.text = $"@ DAY {timeAsHours / 24} . {timeAsHours % 24}:00";
        }
    }
}
