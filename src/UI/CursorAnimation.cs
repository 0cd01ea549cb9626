/*
 * Serializable cursor animation data: frame textures, playback frames per second, and hotspot.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    [Serializable]
    public class CursorAnimation
    {
        public Texture2D[] textures;
        public int fps;
        public Vector2 hotspot;
    }
}
