/*
 * Declares the light animation Timeline track and clip, bound to MapCinematicData, pairing
 * LightAnimationBehaviour settings with LightAnimationTrackBehaviour.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackColor(1f, 0.5f, 0.5f)]
    [TrackBindingType(typeof(Peltetix.SRRW.UI.MapCinematicData))]
    [TrackClipType(typeof(LightAnimation))]
    public class LightAnimationTrack : MapCinematicTrack<LightAnimationTrackBehaviour, LightAnimationBehaviour>
    {

    }
    public class LightAnimation : MapCinematicClip<LightAnimationBehaviour>
    {
    }
}
