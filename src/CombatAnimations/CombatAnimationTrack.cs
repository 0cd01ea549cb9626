/*
 * Generic track asset whose mixer is a ScriptPlayable of the track behaviour T1. It is created
 * with one input per clip, so T1 can drive each clip behaviour of type T2.
 */
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
  public abstract class CombatAnimationTrack<T1, T2> : TrackAsset where T1 : CombatAnimationTrackBehaviour<T2>, new() where T2 : CombatAnimationClipBehaviour, new()
  {
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      return ScriptPlayable<T1>.Create(graph, inputCount);
    }
  }
}
