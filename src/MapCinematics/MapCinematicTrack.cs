/*
 * Generic Timeline track whose mixer is a ScriptPlayable of T1 with one input per clip; T1's
 * ProcessFrame then runs the hooks for clip behaviours of type T2.
 */
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    public abstract class MapCinematicTrack<T1,T2> : TrackAsset where T1 : MapCinematicTrackBehaviour<T2>, new() where T2 : MapCinematicClipBehaviour, new()
    {
        public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
        {
            return ScriptPlayable<T1>.Create(graph, inputCount);
        }
    }
}
