/*
 * Declares the Timeline track and clip whose start ends the running map cinematic through
 * EndTriggerTrackBehaviour.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackColor(1f, 0, 0)]
    [TrackBindingType(typeof(Peltetix.SRRW.UI.MapCinematicData))]
    [TrackClipType(typeof(EndTrigger))]
    public class EndTriggerTrack : MapCinematicTrack<EndTriggerTrackBehaviour, EndTriggerBehaviour>
    {

    }
    public class EndTrigger : MapCinematicClip<EndTriggerBehaviour>
    {
    }
}
