/*
 * Tints the screen over a clip. At start it applies the curve's value at time 0, and each update
 * applies the value at the normalized clip time. Finishing or resetting the clip clears the
 * overlay through powerAnimation.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.CombatAnimations
{
    public class ScreenFlashTrackBehaviour : CombatAnimationTrackBehaviour<ScreenFlashBehaviour> 
    {
        protected override void OnClipStarted(ScriptPlayable<ScreenFlashBehaviour> clip, ScreenFlashBehaviour behaviour)
        {
            SetScreenOverlay(behaviour, 0);
        }

        protected override void OnClipUpdate(ScriptPlayable<ScreenFlashBehaviour> clip, ScreenFlashBehaviour behaviour)
        {
            float factor = (float)(clip.GetTime() / clip.GetDuration());
            SetScreenOverlay(behaviour, factor);
        }

        protected override void OnClipFinished(ScriptPlayable<ScreenFlashBehaviour> clip, ScreenFlashBehaviour behaviour)
        {
            powerAnimation.ResetScreenOverlay();
        }

        protected override void OnClipReset(ScriptPlayable<ScreenFlashBehaviour> clip, ScreenFlashBehaviour behaviour)
        {
            powerAnimation.ResetScreenOverlay();
        }

        private void SetScreenOverlay(ScreenFlashBehaviour behaviour, float factor)
        {
            // The curve may leave the 0 to 1 range, so the value is clamped; for example a curve
            // value of 1.3 gives alpha 1 and -0.2 gives 0.
            float alpha = MathExtensions.Clamp(behaviour.alpha.Evaluate(factor), 0, 1);
            // Only the alpha comes from the curve, and the configured color's own alpha is
            // ignored.
            Color color = new Color(behaviour.color.r, behaviour.color.g, behaviour.color.b, alpha);

            powerAnimation.SetScreenOverlay(color);
        }
	}
}
