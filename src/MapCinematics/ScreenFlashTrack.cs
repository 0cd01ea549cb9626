/*
 * Timeline track that binds to MapCinematicData and accepts ScreenFlash clips.
 */
using UnityEngine;
using Peltetix.SRRW.UI;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackBindingType(typeof(MapCinematicData))]
    [TrackClipType(typeof(ScreenFlash))]
    [TrackColor(0.5f, 0.5f, 0.5f)]
    public class ScreenFlashTrack : MapCinematicTrack<ScreenFlashTrackBehaviour,ScreenFlashBehaviour>
    {
    }
}
