/*
 * Colour and alpha curve for one full-screen flash; the default curve holds alpha at 1 for the
 * whole clip.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using Peltetix.SRRW.UI;

namespace Peltetix.SRRW.MapCinematics
{
    [Serializable]
    public class ScreenFlashBehaviour : MapCinematicClipBehaviour
    {
        public Color color = Color.white;
        public AnimationCurve alpha = AnimationCurve.Linear(0, 1, 1, 1);

        public override void OnPlayableDestroy(Playable playable)
        {
            // Only a clip that the track has started clears the flash on teardown.
            if (started)
            {
                cinematicData.cinematicsController.ClearScreenFlash();
            }
        }
    }
}
