/*
 * Defines the screen-flash clip, its color and alpha curve, and its timeline track. If the clip
 * has started when its playable is destroyed, the overlay is reset so that the tint does not stay
 * on screen.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    public class ScreenFlash : CombatAnimationClip<ScreenFlashBehaviour> { }

    [System.Serializable]
	public class ScreenFlashBehaviour : CombatAnimationClipBehaviour
	{
        [SerializeField] public Color color = Color.white;
        /// <summary>
        /// The default curve is flat at 1, so the flash shows at full opacity for the whole clip.
        /// </summary>
        [SerializeField] public AnimationCurve alpha = AnimationCurve.Linear(0, 1, 1, 1);

        public override void OnPlayableDestroy(UnityEngine.Playables.Playable playable)
        {
            // The started flag comes from the base behaviour; the overlay is reset only if this
            // clip had set it.
            if (started)
            {
                powerAnimation.ResetScreenOverlay();
            }
        }
    }

    [TrackClipType(typeof(ScreenFlash))]
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackColor(0.5f, 0.5f, 0.5f)]
    public class ScreenFlashTrack : CombatAnimationTrack<ScreenFlashTrackBehaviour, ScreenFlashBehaviour>
    {
    }
}
