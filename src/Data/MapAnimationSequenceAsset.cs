/*
 * Inspector-edited settings for a map animation sequence: start and end points with a width, a
 * duration, random ranges for the start and loop delays, and a loop type.
 */
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [CreateAssetMenu(fileName = "MapAnimationSequence", menuName = "SR/WoMBAT/Map Animation Sequence Asset")]
    public class MapAnimationSequenceAsset : ScriptableObject
    {
        [Header("Configuration")]
        public Vector2 start;
        public Vector2 end;
        public float width;

        [Header("Timing")]
        public float duration;
        public float startDelayMin;
        public float startDelayMax;
        public Graphics.MapAnimationSequenceController.LoopType loopType;
        public float loopDelayMin;
        public float loopDelayMax;
    }
}
