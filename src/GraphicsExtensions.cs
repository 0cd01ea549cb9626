/*
 * Packs a sprite's texture rectangle data into Vector4 values; a null sprite yields a zero vector.
 */
using UnityEngine;

namespace Peltetix.SRRW
{
    public static class GraphicsExtensions
    {
        public static Vector4 Coords(this Sprite sprite)
        {
            if (sprite != null)
            {
                var rect = sprite.textureRect;
                var offset = sprite.textureRectOffset;
                // The rect's position comes first, then its offset.
                return new Vector4(rect.x, rect.y, offset.x, offset.y);
            }
            return default;
        }

        public static Vector4 Size(this Sprite sprite)
        {
            if (sprite != null)
            {
                var rect = sprite.textureRect;
                // The reciprocal size comes first, then the size: a 64x32 rect gives (0.015625,
                // 0.03125, 64, 32).
                return new Vector4(1f / rect.width, 1f / rect.height, rect.width, rect.height);
            }
            return default;
        }
    }
}
