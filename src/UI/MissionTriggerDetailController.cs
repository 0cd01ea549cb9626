/*
 * Base for mission trigger rows: Configure binds a row to one trigger, subscribes the subclass's
 * Refresh to the trigger's update event and draws the row once, and OnDestroy removes that
 * subscription.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public abstract class MissionTriggerDetailController : GameMonoBehaviour
    {
        [SerializeField] private AnimatingPanel objectiveCompleteIndicator;

        private MissionTrigger missionTrigger;
        public MissionTrigger MissionTrigger => missionTrigger;

        public virtual void Configure(MissionTrigger missionTrigger, bool isMainMission)
        {
            this.missionTrigger = missionTrigger;
            missionTrigger.OnMissionTriggerUpdated += Refresh;
            // Drawn at once so the row shows current data without waiting for an update event;
            // main-mission sizing is applied after Refresh.
            Refresh(missionTrigger);
            SetAsMainMission(isMainMission);
        }

        public virtual void SetIsCompleted(bool isComplete)
        {
            // Rows whose prefab has no completion indicator ignore this call.
            if (objectiveCompleteIndicator == null)
            {
                return;
            }

            objectiveCompleteIndicator.SetVisible(isComplete);
        }

        protected abstract void Refresh(MissionTrigger missionTrigger);
        protected abstract void SetAsMainMission(bool isMainMission);

        private void OnDestroy()
        {
            missionTrigger.OnMissionTriggerUpdated -= Refresh;
        }
    }
}
