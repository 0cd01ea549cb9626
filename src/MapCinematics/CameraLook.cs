/*
 * Declares the camera look Timeline track, bound to MapCinematicData, and its clip, whose
 * behaviour moves the map camera focal point.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackColor(0.2f, 0.2f, 0.2f)]
    [TrackBindingType(typeof(Peltetix.SRRW.UI.MapCinematicData))]
    [TrackClipType(typeof(CameraLook))]
    public class CameraLookTrack : MapCinematicTrack<CameraLookTrackBehaviour, CameraLookBehaviour>
    {

    }
    public class CameraLook : MapCinematicClip<CameraLookBehaviour>
    {
    }
}
