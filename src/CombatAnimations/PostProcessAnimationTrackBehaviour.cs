/*
 * Blends a post-processing profile in and out over a clip. A volume is created through
 * powerAnimation on start, or lazily on update if none exists. Each update sets its weight from
 * the easing curve at the clip's normalized time. Finishing or resetting the clip hands the volume
 * back to powerAnimation for destruction.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.CombatAnimations
{
    public class PostProcessAnimationTrackBehaviour : CombatAnimationTrackBehaviour<PostProcessAnimationBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<PostProcessAnimationBehaviour> clip, PostProcessAnimationBehaviour behaviour)
        {
            // The null check stops a second volume being created when one already exists.
            if (behaviour.Volume == null)
            {
                CreateVolume(behaviour);
            }
        }

        protected override void OnClipFinished(ScriptPlayable<PostProcessAnimationBehaviour> clip, PostProcessAnimationBehaviour behaviour)
        {
            if (behaviour.Volume == null) return;

            powerAnimation.DestroyPostProcessVolume(behaviour.Volume);
        }

        protected override void OnClipUpdate(ScriptPlayable<PostProcessAnimationBehaviour> clip, PostProcessAnimationBehaviour behaviour)
        {
            if (behaviour.Volume == null)
            {
                CreateVolume(behaviour);
            }

            // For example 0.3 s into a 1.2 s clip gives factor 0.25, which with the default linear
            // curve sets the weight to 0.25.
            float factor = (float)(clip.GetTime() / clip.GetDuration());
            behaviour.Volume.weight = behaviour.easing.Evaluate(factor);
        }

        protected override void OnClipReset(ScriptPlayable<PostProcessAnimationBehaviour> clip, PostProcessAnimationBehaviour behaviour)
        {
            if (behaviour.Volume == null) return;

            powerAnimation.DestroyPostProcessVolume(behaviour.Volume);
        }

        private void CreateVolume(PostProcessAnimationBehaviour behaviour)
        {
            behaviour.Volume = powerAnimation.CreatePostProcessVolume(behaviour.profile, behaviour.priority);
        }
    }
}
