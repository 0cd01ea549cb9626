/*
 * Declares the Timeline track and clip whose start can show the player actor through
 * IntroTriggerTrackBehaviour.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackColor(0f, 0f, 1f)]
    [TrackBindingType(typeof(Peltetix.SRRW.UI.MapCinematicData))]
    [TrackClipType(typeof(IntroTrigger))]
    public class IntroTriggerTrack : MapCinematicTrack<IntroTriggerTrackBehaviour, IntroTriggerBehaviour>
    {

    }
    public class IntroTrigger : MapCinematicClip<IntroTriggerBehaviour>
    {
    }
}
