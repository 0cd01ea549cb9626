/*
 * Holds per-clip shake intensity and frequency, plus the offset currently applied to the camera so
 * it can be taken off again.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.Events;

namespace Peltetix.SRRW.MapCinematics
{
    [System.Serializable]
    public class CameraShakeBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour
    {
        #region Properties
        public Vector2 shakeVector { get; set; }
        #endregion

        #region Fields
        public float intensity = 0.15f;
        public float frequency = 50.0f;
        #endregion
    }
}
