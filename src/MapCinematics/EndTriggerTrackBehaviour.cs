/*
 * Ends the cinematic instance as soon as an end trigger clip starts; update and finish do nothing,
 * so the clip's length has no further effect.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    public class EndTriggerTrackBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicTrackBehaviour<EndTriggerBehaviour>
    {
        #region MapCinematicTrackBehaviour

        protected override void OnClipStarted(
            ScriptPlayable<EndTriggerBehaviour> clip, EndTriggerBehaviour behaviour)
        {
            // Fires once per clip start, calling TriggerEnd on the instance held by the bound
            // cinematic data.
            cinematicData.cinematicInstance.TriggerEnd();
        }

        protected override void OnClipUpdate(ScriptPlayable<EndTriggerBehaviour> clip, EndTriggerBehaviour behaviour)
        {
        }

        protected override void OnClipFinished(ScriptPlayable<EndTriggerBehaviour> clip, EndTriggerBehaviour behaviour)
        {
            
        }
        #endregion
    }
}
