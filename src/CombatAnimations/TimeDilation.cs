/*
 * Drives the global time scale from a curve over a timeline clip. Each update evaluates timeScale
 * at clip progress 0–1 and passes the value to the power animation. Start, finish, reset and
 * playable destruction all restore the default scale, so a clip does not leave its slowdown
 * behind.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackClipType(typeof(TimeDilation))]
    [TrackColor(1f, 1f, 1f)]
    public class TimeDilationTrack : CombatAnimationTrack<TimeDilationTrackBehaviour, TimeDilationBehaviour>
    {
    }

    [Serializable]
    public class TimeDilationBehaviour : CombatAnimationClipBehaviour
    {
        /// <summary>
        /// Maps clip progress to a time scale. The default has its keys at time 0 with value 1, so
        /// it evaluates to 1 everywhere.
        /// </summary>
        public AnimationCurve timeScale = AnimationCurve.Linear(0, 1f, 0, 1f);

        public override void OnPlayableDestroy(Playable playable)
        {
            // Restores the scale only if the clip had started before the playable was destroyed.
            if (started)
            {
                powerAnimation.ResetTimeScale();
            }
        }
    }


    public class TimeDilation : CombatAnimationClip<TimeDilationBehaviour>
    {
    }

    public class TimeDilationTrackBehaviour : CombatAnimationTrackBehaviour<TimeDilationBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<TimeDilationBehaviour> clip, TimeDilationBehaviour behaviour)
        {
            powerAnimation.ResetTimeScale();
        }

        protected override void OnClipFinished(ScriptPlayable<TimeDilationBehaviour> clip, TimeDilationBehaviour behaviour)
        {
            powerAnimation.ResetTimeScale();
        }

        protected override void OnClipUpdate(ScriptPlayable<TimeDilationBehaviour> clip, TimeDilationBehaviour behaviour)
        {
            float time = (float)clip.GetTime();
            float length = (float)clip.GetDuration();
            float factor = time / length;
            float value = behaviour.timeScale.Evaluate(factor);

            powerAnimation.SetTimeScale(value);
        }

        protected override void OnClipReset(ScriptPlayable<TimeDilationBehaviour> clip, TimeDilationBehaviour behaviour)
        {
            powerAnimation.ResetTimeScale();
        }
    }
}
