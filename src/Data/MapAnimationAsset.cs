/*
 * Inspector-edited settings for one map animation: a duration, random ranges for the start and
 * loop delays, and a loop type. It also holds a path of movement points with an easing curve and
 * an alpha fade with its own curve.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [CreateAssetMenu(fileName = "MapAnimation", menuName = "SR/WoMBAT/Map Animation Asset")]
    public class MapAnimationAsset : ScriptableObject
    {
        [Header("Timing")]
        public float duration;
        public float startDelayMin;
        public float startDelayMax;
        public Graphics.MapAnimation.LoopType loopType;
        public float loopDelayMin;
        public float loopDelayMax;

        [Header("Movement")]
        public Vector3[] movementPoints;
        public AnimationCurve movementEasing = AnimationCurve.EaseInOut(0, 0, 1, 1);

        [Header("Alpha")]
        public float alphaFrom;
        public float alphaTo;
        public AnimationCurve alphaEasing = AnimationCurve.Linear(0, 0, 1, 1);

        /// <summary>
        /// The empty starting handler keeps the event non-null, so Invoke needs no null check.
        /// </summary>
        public event Action OnRestart = () => { };
        [Space][InspectorButton("Restart", true)][SerializeField] bool restart;
        /// <summary>
        /// Raises OnRestart only in play mode, and does nothing while editing.
        /// </summary>
        void Restart() { if (Application.isPlaying) OnRestart.Invoke(); }
    }
}
