/*
 * Fluent wrappers over Mathf for clamping, rounding and absolute value on floats and ints.
 */
using UnityEngine;

namespace Peltetix.SRRW
{
    public static class MathExtensions
    {
        /// <summary>
        /// ClampMin is a lower bound, so 3f.ClampMin(5f) gives 5 and 7f.ClampMin(5f) stays 7.
        /// </summary>
        public static float ClampMin(this float value, float min) => Mathf.Max(value, min);
        public static float ClampMax(this float value, float max) => Mathf.Min(value, max);
        public static float Clamp(this float value, float min, float max) => Mathf.Clamp(value, min, max);

        public static int ClampMin(this int value, int min) => Mathf.Max(value, min);
        public static int ClampMax(this int value, int max) => Mathf.Min(value, max);
        public static int Clamp(this int value, int min, int max) => Mathf.Clamp(value, min, max);

        /// <summary>
        /// Ceil and Floor return floats, not ints.
        /// </summary>
        public static float Ceil(this float value) => Mathf.Ceil(value);
        public static float Floor(this float value) => Mathf.Floor(value);

        public static int Abs(this int value) => Mathf.Abs(value);
    }
}
