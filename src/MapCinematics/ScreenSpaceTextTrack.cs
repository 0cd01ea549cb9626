/*
 * Timeline track that binds to MapCinematicData and accepts ScreenSpaceText clips.
 */
using UnityEngine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackBindingType(typeof(MapCinematicData))]
    [TrackClipType(typeof(ScreenSpaceText))]
    [TrackColor(0.2f, 0.2f, 0.2f)]
    public class ScreenSpaceTextTrack : MapCinematicTrack<ScreenSpaceTextTrackBehaviour,ScreenSpaceTextBehaviour>
    {
    }
}
