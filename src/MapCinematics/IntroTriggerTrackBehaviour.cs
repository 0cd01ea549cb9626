/*
 * Shows the player actor on the map when an intro clip with showPlayerActor set starts; update and
 * finish do nothing.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    public class IntroTriggerTrackBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicTrackBehaviour<IntroTriggerBehaviour>
    {
        #region MapCinematicTrackBehaviour

        protected override void OnClipStarted(
            ScriptPlayable<IntroTriggerBehaviour> clip, IntroTriggerBehaviour behaviour)
        {
            // With showPlayerActor unset, starting the clip changes nothing on the map.
            if (behaviour.showPlayerActor)
            {
                cinematicData.cinematicsController.MapController.ShowPlayerActor();
            }
        }

        protected override void OnClipUpdate(ScriptPlayable<IntroTriggerBehaviour> clip, IntroTriggerBehaviour behaviour)
        {
        }

        protected override void OnClipFinished(ScriptPlayable<IntroTriggerBehaviour> clip, IntroTriggerBehaviour behaviour)
        {
            
        }
        #endregion
    }
}
