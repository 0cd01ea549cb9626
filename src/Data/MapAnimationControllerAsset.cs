/*
 * Inspector-edited timing for a map animation controller: random ranges for the start and loop
 * delays, plus a Restart hook that raises OnRestart only in play mode.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [CreateAssetMenu(fileName = "MapAnimationController", menuName = "SR/WoMBAT/Map Animation Controller Asset")]
    public class MapAnimationControllerAsset : ScriptableObject
    {
        [Header("Timing")]
        public float startDelayMin;
        public float startDelayMax;
        public float loopDelayMin;
        public float loopDelayMax;

        public event Action OnRestart = () => { };
        [Space][InspectorButton("Restart", true)][SerializeField] bool restart;
        void Restart() { if (Application.isPlaying) OnRestart.Invoke(); }
    }
}
