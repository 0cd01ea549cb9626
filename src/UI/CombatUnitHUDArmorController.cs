/*
 * Displays a unit's armor as text and previews a changed value by blinking between the preview and
 * current numbers. UpdateView stores and shows the current armor. EnablePreview starts or stops
 * the blink coroutine and temporarily shows the panel if it was hidden. The animate coroutine
 * tweens the text from current to preview and can commit the preview as current. RefreshView
 * restores the colour cached in Init, while preview frames tint the text red for a loss and green
 * for a gain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Display of Armor.
    /// </summary>
    public class CombatUnitHUDArmorController : AnimatingPanel
    {
        // Backing Fields

        // -------------------------------------------------------------------------------

        [Header("HUD Armor Controller")]
        [SerializeField] private TextMeshProUGUI armorText;

        private float currentArmor;
        private float previewArmor;

        private bool isPreviewing;

        private Color startingColour;

        /// <summary>
        /// True only while the panel is visible because EnablePreview showed it, so disabling the
        /// preview hides only a panel that the preview opened.
        /// </summary>
        private bool showingForPreview;

        // Properties

        // -------------------------------------------------------------------------------

        public float CurrentArmor => currentArmor;

        public bool IsPreviewing => isPreviewing;

        // Unity Methods

        // -------------------------------------------------------------------------------

        protected override void Init()
        {
            // Cached before base.Init so RefreshView can restore the original colour after preview
            // tints.
            startingColour = armorText.color;

            base.Init();
        }

        // Public Methods

        // -------------------------------------------------------------------------------

        public void UpdateView(float currentArmor = 100f)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.currentArmor = currentArmor;

            RefreshView();
        }

        public void EnablePreview(bool doEnable, float previewArmor = 100f)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Stops any running blink loop first, so repeated EnablePreview calls never leave two
            // loops alternating the text.
            StopAllCoroutines();

            isPreviewing = doEnable;
            if (doEnable)
            {
                if (!IsVisible)
                {
                    SetVisible(true);
                    showingForPreview = true;
                }

                // Negative previews are clamped: a preview of -20 is shown as 0 and compared
                // against the current armor as 0.
                this.previewArmor = Mathf.Max(0, previewArmor);
                StartCoroutine(DoPreview());
            }
			else
			{
                // Restores the current value and cached colour, since the loop may have stopped on
                // a preview frame.
                RefreshView();
                if (showingForPreview)
                {
                    SetVisible(false);
                    showingForPreview = false;
                }
            }
        }

        public IEnumerator AnimateCurrentHealthToPreviewHealth(float time, bool updateViewOnFinish = false)
        {
            if (!IsVisible)
            {
                SetVisible(true);
            }

            float textCurrentArmor = currentArmor;
            // Tweens from currentArmor to the last previewArmor over time seconds, writing each
            // step to the text, and waits until the tween completes.
            yield return DOTween.To(() => textCurrentArmor, TweenTextAnimatorCurrentArmor, previewArmor, time).WaitForCompletion();

            if (updateViewOnFinish)
            {
                // With updateViewOnFinish, the preview value becomes the current armor and is
                // shown in the cached colour.
                UpdateView(previewArmor);
            }
        }

        // Private Methods

        // -------------------------------------------------------------------------------

        private void RefreshView()
        {
            // Rounds to the nearest integer, while the tween truncates: 2.6 shows as 3 here but as
            // 2 during the tween.
            armorText.text = Tools.GetPooledStringFromInt(Mathf.RoundToInt(currentArmor));
            armorText.color = startingColour;
        }

        private void RefreshViewForPreview()
        {
            armorText.text = Tools.GetPooledStringFromInt(Mathf.RoundToInt(previewArmor));

            // Equal values set no colour, so the text keeps the colour it already has.
            if (previewArmor < currentArmor)
            {
                armorText.color = Color.red;
            }
            else if (previewArmor > currentArmor)
            {
                armorText.color = Color.green;
            }
        }

        private IEnumerator DoPreview()
        {
            // Runs until StopAllCoroutines, switching between the preview and current value every
            // 0.5 seconds, one full cycle per second.
            while (true)
            {
                RefreshViewForPreview();
                yield return Tools.GetPooledWaitForSeconds(0.5f);
                RefreshView();
                yield return Tools.GetPooledWaitForSeconds(0.5f);
            }
        }

        // Animation Functions

        // -------------------------------------------------------------------------------

        private void TweenTextAnimatorCurrentArmor(float currentAnimatedValue)
        {
            // A missing armorText skips the text update instead of throwing.
            if (armorText != null)
            {
                // Values between 0 and 1 would truncate to 0, which can cause confusion,
                // so they are shown as 1; other values are shown truncated.
                int displayValue = (currentAnimatedValue > 0 && currentAnimatedValue < 1) ? 1 : (int)currentAnimatedValue;
                armorText.text = Tools.GetPooledStringFromInt(displayValue);
            }
        }
    }
}
