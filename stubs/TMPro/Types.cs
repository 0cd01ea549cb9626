// Stand-in for TextMesh Pro's value types and assets: VertexGradient, FontStyles, TextAlignmentOptions, TMP_FontAsset.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    [Serializable]
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;

        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }

        public VertexGradient(Color color0, Color color1, Color color2, Color color3)
        {
            topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3;
        }
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    // Numbered as TMP's: horizontal flags (1 left, 4 right) or'ed with vertical ones (256 top, 1024 bottom).
    public enum TextAlignmentOptions { TopLeft = 257, BottomLeft = 1025, BottomRight = 1028 }

    public class TMP_FontAsset : ScriptableObject
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
    }
}
