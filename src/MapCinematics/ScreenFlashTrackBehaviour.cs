/*
 * Sets the controller's screen flash from a clip's alpha curve on each active frame, and clears it
 * when the clip finishes or is reset.
 */
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    public class ScreenFlashTrackBehaviour : MapCinematicTrackBehaviour<ScreenFlashBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<ScreenFlashBehaviour> clip, ScreenFlashBehaviour behaviour)
        {
            SetScreenFlash(behaviour, 0);
        }

        protected override void OnClipUpdate(ScriptPlayable<ScreenFlashBehaviour> clip, ScreenFlashBehaviour behaviour)
        {
            // Progress through the clip, e.g. 0.25 s into a 1 s clip gives 0.25.
            float rescaledTime = (float)(clip.GetTime() / clip.GetDuration());
            SetScreenFlash(behaviour, rescaledTime);
        }

        protected override void OnClipFinished(ScriptPlayable<ScreenFlashBehaviour> clip, ScreenFlashBehaviour behaviour)
        {
            cinematicData.cinematicsController.ClearScreenFlash();
        }

        protected override void OnClipReset(ScriptPlayable<ScreenFlashBehaviour> clip, ScreenFlashBehaviour behaviour)
        {
            cinematicData.cinematicsController.ClearScreenFlash();
        }

        private void SetScreenFlash(ScreenFlashBehaviour behaviour, float factor)
        {
            // The curve sample is clamped, so 1.3 gives an alpha of 1. This value replaces the
            // colour's own alpha.
            float alpha = behaviour.alpha.Evaluate(factor).Clamp(0, 1);
            Color flashColor = new Color(behaviour.color.r, behaviour.color.g, behaviour.color.b, alpha);
            cinematicData.cinematicsController.SetScreenFlash(flashColor);
        }
    }
}
