/*
 * Defines the post-processing clip, its settings, and the timeline track for it. The behaviour
 * holds the profile, the volume priority and an easing curve that maps clip progress to volume
 * weight. Volume is created by PostProcessAnimationTrackBehaviour and destroyed here when the
 * playable is torn down.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    public class PostProcessAnimation : CombatAnimationClip<PostProcessAnimationBehaviour> { }

    [System.Serializable]
    public class PostProcessAnimationBehaviour : CombatAnimationClipBehaviour
    {
        [SerializeField] public UnityEngine.Rendering.PostProcessing.PostProcessProfile profile;
        /// <summary>
        /// Passed to powerAnimation.CreatePostProcessVolume when the volume is created.
        /// </summary>
        [SerializeField] public int priority;
        [SerializeField] public AnimationCurve easing = AnimationCurve.Linear(0, 0, 1, 1);

        /// <summary>
        /// Runtime-only handle, left unset until the track behaviour creates the volume.
        /// </summary>
        public UnityEngine.Rendering.PostProcessing.PostProcessVolume Volume { get; set; }

        public override void OnPlayableDestroy(UnityEngine.Playables.Playable playable)
        {
            if (Volume != null)
            {
                powerAnimation.DestroyPostProcessVolume(Volume);
            }
        }
    }

    [TrackClipType(typeof(PostProcessAnimation))]
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackColor(0.6f, 0.2f, 0.8f)]
    public class PostProcessAnimationTrack : CombatAnimationTrack<PostProcessAnimationTrackBehaviour, PostProcessAnimationBehaviour>
    {
    }
}
