/*
 * Holds per-clip camera look settings: start and end positions, resolved against the focal point
 * captured when the clip starts, and an easing curve defaulting to ease-in-out.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.Events;

namespace Peltetix.SRRW.MapCinematics
{
    [System.Serializable]
    public class CameraLookBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour
    {
        #region Properties
        public Vector3 initialCameraPosition { get; set; }

        #endregion

        #region Fields

        public Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour.Position start;

        public Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour.Position end;

        public AnimationCurve easing = AnimationCurve.EaseInOut(0, 0, 1f, 1f);
        #endregion
    }
}
