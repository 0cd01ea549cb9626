/*
 * Holds per-clip light settings: the light, start and end positions, an intensity curve defaulting
 * to a constant 1, an ease-in-out curve, and runtime state for the light instance in use and its
 * starting intensity.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.Events;
using Peltetix.SRRW.UI;

namespace Peltetix.SRRW.MapCinematics
{
    [System.Serializable]
    public class LightAnimationBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour
    {
        #region Properties
        public UnityEngine.Light lightInstance { get; set; }

        public float initialIntensity { get; set; }
        #endregion

        #region Fields

        public UnityEngine.Light light;

        [Header("Movement")]
        public Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour.Position startPosition;

        public Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour.Position endPosition;

        public AnimationCurve intensity = AnimationCurve.Linear(0, 1f, 1f, 1f);

        public AnimationCurve easing = AnimationCurve.EaseInOut(0, 0, 1f, 1f);

        /// <summary>
        /// On playable destruction any light instance this clip still holds is removed through the
        /// cinematic instance; a clip that never set one does nothing.
        /// </summary>
        public override void OnPlayableDestroy(Playable playable)
        {
            if (lightInstance != null)
            {
                cinematicData.cinematicInstance.RemoveLight(lightInstance);
            }
        }
        #endregion
    }
}
