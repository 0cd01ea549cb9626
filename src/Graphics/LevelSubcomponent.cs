/*
 * Base for animated elements placed inside a LevelComposition. Unity's Awake runs the subclass's
 * Init and then Restart, and LevelComposition.Restart can call Restart again later.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Base class for a component element within an existing level composition.
    /// </summary>
    public abstract class LevelSubcomponent : MonoBehaviour
    {
        public enum LoopType
        {
            Repeat,
            PingPong,
            Once
        }

        public Transform CachedTransform
        {
            get
            {
                // Looks the transform up on first use and keeps it afterwards.
                if (cachedTransform == null)
                {
                    cachedTransform = GetComponent<Transform>();
                }
                return cachedTransform;
            }
        }
        public GameObject GameObject
        {
            get
            {
                return gameObject;
            }
        }
        private void Awake()
        {
            Init();
            Restart();
        }

        /// <summary>
        /// Restarts animations.
        /// </summary>
        public abstract void Restart();

        /// <summary>
        /// Applies settings to change levelComposition before saving.
        /// </summary>
        public abstract void PrepareSave();

        protected bool isInitialized;
        /// <summary>
        /// Uses the same clamping as LevelComponent: a negative minimum becomes 0, and a maximum
        /// below the minimum is raised to it, so (2, 1) gives exactly 2.
        /// </summary>
        protected float GetRandomDelay(float minimum, float maximum)
        {
            minimum = minimum.ClampMin(0);
            maximum = maximum.ClampMin(minimum);
            return UnityEngine.Random.Range(minimum, maximum);
        }
        protected abstract void Init();
        protected LevelComposition levelComposition;

        private Transform cachedTransform;
    }
}
