/*
 * Animates the colour of the attached Light: the base animator's time is mapped through
 * animationCurve and then sampled from the colours gradient.
 */
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    [RequireComponent(typeof(Light))]
    public class LevelSubcomponentLightColour : LevelSubcomponentBasicAnimator
    {
        public Gradient colours;

        protected Light cachedLight;
        protected Light CachedLight
        {
            get
            {
                if (cachedLight == null)
                {
                    cachedLight = GetComponent<Light>();
                }

                return cachedLight;
            }
        }

        protected override void Init()
        {
        }

        /// <summary>
        /// For example, currentTime 1 with duration 4 gives a curve input of 0.25, and the curve
        /// output picks the gradient colour.
        /// </summary>
        protected override void SetState(float currentTime)
        {
            if (duration > 0)
            {
                float factor = animationCurve.Evaluate(currentTime / duration);
                CachedLight.color = colours.Evaluate(factor);
            }
        }
    }
}
