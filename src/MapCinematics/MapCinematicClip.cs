/*
 * Generic Timeline clip asset holding one serialized behaviour of type T, which CreatePlayable
 * passes as the template for the clip's ScriptPlayable.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    public abstract class MapCinematicClip<T> : PlayableAsset, ITimelineClipAsset where T : MapCinematicClipBehaviour, new()
    {
        [SerializeField] private T data;
        public T Data => data;

        public ClipCaps clipCaps => ClipCaps.None;

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            return ScriptPlayable<T>.Create(graph, data);
        }
    }
}
