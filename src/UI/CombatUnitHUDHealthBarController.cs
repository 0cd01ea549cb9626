/*
 * Shows a unit's health as a fraction on a slider or filled image, with optional text and an
 * indicator moved along the fill axis. UpdateView clamps and stores the health, and RefreshView
 * draws it. EnablePreview starts a coroutine that switches every half second between the preview
 * values and the current values until preview is turned off. AnimateCurrentHealthToPreviewHealth
 * uses DOTween to move the bar, text and indicator from the current values to the preview values,
 * and can then commit them as current. Each public entry point calls Init first if it has not run
 * yet.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Peltetix.SRRW.UI
{
    public class CombatUnitHUDHealthBarController : AnimatingPanel
    {
        [SerializeField] private Image fillBar;
        [SerializeField] private Slider slider;
        [SerializeField] private TextMeshProUGUI remainingHealthText;
        [SerializeField] private UnitStatsList.TextMode defaultTextMode;
        /// <summary>
        /// The indicator is placed at the health fraction times FillBarPixelLength along the fill
        /// direction, which is read from fillBar, so fillBar must be set whenever the indicator is.
        /// </summary>
        [SerializeField] private RectTransform currentIndicator;

        public float CurrentHealth { get { return currentHealth; } }

        public float MaxHealth { get { return maxHealth; } }

        public UnitStatsList.TextMode CurrentTextMode { get; private set; }

        public bool IsPreviewing { get { return isPreviewing; } }

        public float FillBarPixelLength { get { return RectTransform.sizeDelta.x; } }

        private float currentHealth;
        private float maxHealth;
        private float previewCurrentHealth;
        private float previewMaxHealth;
        private bool isPreviewing;
        /// <summary>
        /// Captured in Init so SetBarLength always scales from the original width, and repeated
        /// calls do not compound.
        /// </summary>
        private Vector2 startingSizeDelta;

        protected override void Init()
        {
            CurrentTextMode = defaultTextMode;

            if (remainingHealthText != null)
                remainingHealthText.gameObject.SetActive(CurrentTextMode != UnitStatsList.TextMode.HideAll);

            // Must be captured before any SetBarLength call changes the width.
            startingSizeDelta = RectTransform.sizeDelta;

            base.Init();
        }

        public void UpdateView(float currentHealth = 50, float maxHealth = 100)
        {
            if (!isInitialized)
                Init();

            // A maximum of at least 1 keeps the divisions in RefreshView away from zero, and
            // current ends up between 0 and max. Example: UpdateView(120, 0) gives max 1 and
            // current 1, a full bar showing "1/1".
            maxHealth = Mathf.Max(1, maxHealth);
            currentHealth = Mathf.Max(0, currentHealth);
            currentHealth = Mathf.Min(currentHealth, maxHealth);

            this.currentHealth = currentHealth;
            this.maxHealth = maxHealth;

            RefreshView();
        }

        public void EnablePreview(bool doEnable, float previewHealth = 0, float previewMaxHealth = 100)
        {
            if (!isInitialized)
                Init();

            // Stops any running preview switch before a new one starts or the normal view is
            // restored; any other coroutine running on this component stops too.
            StopAllCoroutines();
            isPreviewing = doEnable;

            // A coroutine can only start on an active object. When the object is inactive,
            // isPreviewing still becomes true, but only the current values are drawn.
            if (doEnable && gameObject.activeInHierarchy)
            {
                previewMaxHealth = Mathf.Max(1, previewMaxHealth);
                previewHealth = Mathf.Max(0, previewHealth);
                previewHealth = Mathf.Min(previewHealth, previewMaxHealth);

                this.previewCurrentHealth = previewHealth;
                this.previewMaxHealth = previewMaxHealth;

                StartCoroutine(DoPreview());
            }
            else
            {
                RefreshView();
            }
        }

        public void ShowText(UnitStatsList.TextMode mode)
        {
            if (!isInitialized)
                Init();

            if (remainingHealthText == null)
                return;

            // Text is not redrawn here; the new mode applies on the next refresh or tween step.
            remainingHealthText.gameObject.SetActive(mode != UnitStatsList.TextMode.HideAll);

            CurrentTextMode = mode;
        }

        public IEnumerator AnimateCurrentHealthToPreviewHealth(float time, bool updateViewOnFinish = false)
        {
            // Start value for the text tween. The setter writes only the label, so this local
            // stays at the starting health.
            float textCurrentHealth = currentHealth;

            // The text tween is not waited on; the coroutine waits only on the slider or fill
            // tween below.
            DOTween.To
            (
                () => textCurrentHealth,
                TweenTextAnimatorCurrentHealth,
                previewCurrentHealth,
                time
            );

            if (currentIndicator != null)
            {
                // Target position for the indicator, matching the preview fraction on the fill
                // axis and keeping the other coordinate.
                float x = fillBar.fillMethod == Image.FillMethod.Horizontal ? previewCurrentHealth / previewMaxHealth * FillBarPixelLength : currentIndicator.anchoredPosition.x;
                float y = fillBar.fillMethod == Image.FillMethod.Vertical ? previewCurrentHealth / previewMaxHealth * FillBarPixelLength : currentIndicator.anchoredPosition.y;
                currentIndicator.DOAnchorPos(new Vector2(x, y), time, false);
            }

            if (slider != null)
            {
                // The slider takes priority over fillBar. If neither is set, nothing is waited on
                // and the commit below runs at once.
                yield return slider.DOValue(previewCurrentHealth / previewMaxHealth, time).WaitForCompletion();
            }
            else if (fillBar != null)
            {
                yield return fillBar.DOFillAmount(previewCurrentHealth / previewMaxHealth, time).WaitForCompletion();
            }

            if (updateViewOnFinish)
                UpdateView(previewCurrentHealth, previewMaxHealth);
        }

        public void SetBarLength(float percentOfFull)
        {
            if (!isInitialized)
                Init();

            // Only the width changes. Example: starting width 200 with percentOfFull 0.5 gives
            // 100, and the height is kept.
            RectTransform.sizeDelta = new Vector2(startingSizeDelta.x * percentOfFull, RectTransform.sizeDelta.y);
        }

        private void RefreshView()
        {
            SetFill(currentHealth / maxHealth);

            if (remainingHealthText != null)
            {
                // Health between 0 and 1 shows as 1, so a unit with any health left never reads 0;
                // other values are truncated, so 7.9 shows as 7.
                int visibleCurrentHealth = currentHealth > 0 && currentHealth < 1 ? 1 : (int)currentHealth;
                int visibleMaxHealth = (int)maxHealth;
                // RemainingOnly shows just the number; any other mode shows "current/max".
                remainingHealthText.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(visibleCurrentHealth) : string.Format("{0}/{1}", visibleCurrentHealth, visibleMaxHealth);
            }

            if (currentIndicator != null)
            {
                float x = fillBar.fillMethod == Image.FillMethod.Horizontal ? currentHealth / maxHealth * FillBarPixelLength : currentIndicator.anchoredPosition.x;
                float y = fillBar.fillMethod == Image.FillMethod.Vertical ? currentHealth / maxHealth * FillBarPixelLength : currentIndicator.anchoredPosition.y;
                currentIndicator.anchoredPosition = new Vector3(x, y);
            }
        }

        private void RefreshViewForPreview()
        {
            // Same drawing as RefreshView, using the preview values instead.
            SetFill(previewCurrentHealth / previewMaxHealth);

            if (remainingHealthText != null)
            {
                int visibleCurrentHealth = previewCurrentHealth > 0 && previewCurrentHealth < 1 ? 1 : (int)previewCurrentHealth;
                int visibleMaxHealth = (int)previewMaxHealth;
                remainingHealthText.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(visibleCurrentHealth) : string.Format("{0}/{1}", visibleCurrentHealth, visibleMaxHealth);
            }

            if (currentIndicator != null)
            {
                float x = fillBar.fillMethod == Image.FillMethod.Horizontal ? previewCurrentHealth / previewMaxHealth * FillBarPixelLength : currentIndicator.anchoredPosition.x;
                float y = fillBar.fillMethod == Image.FillMethod.Vertical ? previewCurrentHealth / previewMaxHealth * FillBarPixelLength : currentIndicator.anchoredPosition.y;
                currentIndicator.anchoredPosition = new Vector3(x, y);
            }
        }

        /// <summary>
        /// Runs until StopAllCoroutines: half a second of preview, then half a second of current
        /// values, repeating.
        /// </summary>
        private IEnumerator DoPreview()
        {
            while (true)
            {
                RefreshViewForPreview();

                yield return Tools.GetPooledWaitForSeconds(0.5f);

                RefreshView();

                yield return Tools.GetPooledWaitForSeconds(0.5f);
            }
        }

        private void SetFill(float value)
        {
            if (slider != null)
            {
                slider.value = value;
            }
            else if (fillBar != null)
            {
                fillBar.fillAmount = value;
            }
        }

        private void TweenTextAnimatorCurrentHealth(float currentAnimatedValue)
        {
            if (remainingHealthText != null)
            {
                int visibleCurrentHealth = currentAnimatedValue > 0 && currentAnimatedValue < 1 ? 1 : (int)currentAnimatedValue;
                // The denominator is the preview maximum, because this is called only from the
                // tween toward preview values.
                int visibleMaxHealth = (int)previewMaxHealth;
                remainingHealthText.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(visibleCurrentHealth) : string.Format("{0}/{1}", visibleCurrentHealth, visibleMaxHealth);
            }
        }
    }
}
