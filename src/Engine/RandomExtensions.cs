/*
 * Wraps System.Random behind Range calls: the static overloads share one generator, while the
 * extension overloads take a caller's own, such as a seeded one from GetSeededRandomizer.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public static class Random
    {
        // creates random number generator
        private static System.Random random = new System.Random();

        public static int Range(int min, int max) {
            return Range(random, min, max);
        }

        public static float Range(float min, float max) {
            return Range(random, min, max);
        }
        
        public static int Range(this System.Random random, int min, int max) {
            // The upper bound is exclusive, so Range(0, 3) yields 0, 1 or 2.
            return random.Next(min, max);
        }

        public static float Range(this System.Random random, float min, float max) {
            return (float)random.NextDouble() * (max - min) + min;
        }

        public static System.Random GetSeededRandomizer(int seed) {
            return new System.Random(seed);
        }
    }
}
