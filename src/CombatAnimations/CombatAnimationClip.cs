/*
 * Generic Timeline clip asset that holds one serialized behaviour of type T and creates the clip's
 * ScriptPlayable from it. ClipCaps.None gives these clips no blending, looping or speed options.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
  public abstract class CombatAnimationClip<T> : PlayableAsset, ITimelineClipAsset where T : CombatAnimationClipBehaviour, new()
  {
    [SerializeField]
    private T data;

    public T Data => data;

    public ClipCaps clipCaps => ClipCaps.None;

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
      return ScriptPlayable<T>.Create(graph, data);
    }
  }
}
