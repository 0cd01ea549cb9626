using UnityEngine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    /// <summary>
    /// Bound to MapCinematicData and holding only MultiTaskSpriteAnimation clips.
    /// </summary>
    [TrackBindingType(typeof(MapCinematicData))]
    [TrackClipType(typeof(MultiTaskSpriteAnimation))]
    [TrackColor(0.75f, 0.75f, 0)]
    public class MultiTaskSpriteAnimationTrack : MapCinematicTrack<MultiTaskSpriteAnimationTrackBehaviour,MultiTaskSpriteAnimationBehaviour>
    {
    }
}
