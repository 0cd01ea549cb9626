/*
 * Pairs a replacement font with a font size multiplier, which defaults to 1.
 */
using System;
using TMPro;

namespace Peltetix.SRRW.UI
{
    [Serializable]
    public class LocalizationFontOverride
    {
        public TMP_FontAsset font;
        public float fontSizeScaleMultiplier = 1;
    }
}
