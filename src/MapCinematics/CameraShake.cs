/*
 * Declares the camera shake Timeline track and clip; unlike the other tracks here, the track binds
 * to WorldController.PowerAnimationData.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackColor(0f, 0f, 0f)]
    [TrackBindingType(typeof(Peltetix.SRRW.UI.WorldController.PowerAnimationData))]
    [TrackClipType(typeof(CameraShake))]
    public class CameraShakeTrack : MapCinematicTrack<CameraShakeTrackBehaviour, CameraShakeBehaviour>
    {

    }
    public class CameraShake : MapCinematicClip<CameraShakeBehaviour>
    {
    }
}
