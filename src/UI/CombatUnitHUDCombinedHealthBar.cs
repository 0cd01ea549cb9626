/*
 * Sizes one horizontal bar from a current and a maximum value and labels it with a whole number.
 * SetMaxBarLength fixes the full length in pixels, and SetFill scales the fill rectangle against
 * that length. When ShowEmptyFill is set, the background keeps the full length so the unfilled
 * part stays visible; otherwise the background shrinks to match the fill. Each setter except
 * MirrorText runs Init first if the panel is not yet initialized.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{    
    public class CombatUnitHUDCombinedHealthBar : AnimatingPanel
    {
        [Header("Health Bar")]
        [SerializeField] private LayoutElement background;
        [SerializeField] private RectTransform fill;
        [SerializeField] private Image fillImage;
        [SerializeField] private TextMeshProUGUI fillText;
        
        /// <summary>
        /// Minimum width in pixels for any positive fill and for the full bar length, so tiny
        /// values stay visible.
        /// </summary>
        [SerializeField] private float minPixelWidth = 15;

        public bool ShowEmptyFill { get; set; }
        public bool HideIfCurrentValueIsZero { get; set; } = true;
        public float MaxValue { get; private set; }
        public float CurrentValue { get; private set; }
        public float MaxBarLength { get; private set; }
        public float CurrentFillLength => fill.sizeDelta.x;

        protected override void Init()
        {
            base.Init();
        }

        public void SetFill(float currentAmount, float maxAmount)
        {
            if (!isInitialized) Init();

            CurrentValue = currentAmount;
            MaxValue = maxAmount;

            // Hiding when the maximum is not positive also keeps the divisions below from dividing
            // by zero.
            bool doHide = (CurrentValue <= 0 && HideIfCurrentValueIsZero) || (maxAmount <= 0);

            SetVisible(!doHide);
            if (doHide) return;

            if (ShowEmptyFill)
            {
                background.preferredWidth = MaxBarLength;

                float barLength = currentAmount / maxAmount * MaxBarLength;
                // Example: with MaxBarLength 80, a value of 1 out of 100 gives 0.8 pixels, which
                // is raised to 15. The upper clamp is skipped when the minimum applies, but
                // SetMaxBarLength never stores less than minPixelWidth, so once it has run the
                // minimum cannot exceed the bar length.
                if ((currentAmount > 0) && (barLength < minPixelWidth))
                {
                    barLength = minPixelWidth;
                }
                else if (barLength > MaxBarLength)
                {
                    barLength = MaxBarLength;
                }
                fill.sizeDelta = new Vector2(barLength, fill.sizeDelta.y);
            }
            else
            {
                float barLength = currentAmount / maxAmount * MaxBarLength;
                if ((currentAmount > 0) && (barLength < minPixelWidth))
                {
                    barLength = minPixelWidth;
                }
                else if (barLength > MaxBarLength)
                {
                    barLength = MaxBarLength;
                }
                background.preferredWidth = barLength;
                fill.sizeDelta = new Vector2(barLength, fill.sizeDelta.y);
            }

            fillText.gameObject.SetActive(CurrentValue > 0);
            // Values between 0 and 1 show as 1 so a nonzero value never reads 0; other values are
            // truncated, so 7.9 shows as 7.
            int wholeNumberToDisplay = (currentAmount > 0 && currentAmount < 1) ? 1 : (int)currentAmount;
            fillText.text = Tools.GetPooledStringFromInt(wholeNumberToDisplay);
        }

        public void SetMaxBarLength(float length)
        {
            if (!isInitialized) Init();

            if (length < minPixelWidth) length = minPixelWidth;
            MaxBarLength = length;
        }

        public void SetColour(Color colour)
        {
            if (!isInitialized) Init();
            
            fillImage.color = colour;
        }

        public void MirrorText(bool doMirror)
        {
            // Under a negative x scale, local left appears on the visual right, so the alignment
            // is swapped along with the flip.
            fillText.transform.localScale = doMirror ? new Vector3(-1, 1, 1) : Vector3.one;
            fillText.alignment = doMirror ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.BottomRight;
        }
    }
}
