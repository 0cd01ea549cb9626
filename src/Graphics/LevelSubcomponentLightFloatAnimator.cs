/*
 * Animates one numeric property of the attached Light, chosen by target, between start and end
 * along the base animator's timeline.
 */
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    [RequireComponent(typeof(Light))]
    public class LevelSubcomponentLightFloatAnimator : LevelSubcomponentBasicAnimator
    {
        public Target target;

        public enum Target
        {
            Intensity = 0,
            Range = 1,
            SpotAngle = 2,
            ShadowStrength = 3,
        }

        public float start;
        public float end;

        protected Light cachedLight;
        /// <summary>
        /// Fetches the Light on first use and caches it for later calls.
        /// </summary>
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

        protected override void SetState(float currentTime)
        {
            if (duration > 0)
            {
                float factor = animationCurve.Evaluate(currentTime / duration);
                // Mathf.Lerp clamps the curve output to 0..1, so curve overshoot stays between
                // start and end. For example, start 0, end 8 and factor 0.25 give 2.
                float magnitude = Mathf.Lerp(start, end, factor);

                // A target value outside the enum writes nothing.
                switch (target)
                {
                    case Target.Intensity:
                        CachedLight.intensity = magnitude;
                        break;
                    case Target.Range:
                        CachedLight.range = magnitude;
                        break;
                    case Target.SpotAngle:
                        CachedLight.spotAngle = magnitude;
                        break;
                    case Target.ShadowStrength:
                        CachedLight.shadowStrength = magnitude;
                        break;
                }
            }
        }
    }
}
