/*
 * Draws one box of a health meter as a fill (slider or image) with its own fill and background
 * colours. UpdateView stores the colours and fill and RefreshView draws them. The single-argument
 * overload reuses the colours recorded in Init. EnablePreview starts a coroutine that switches
 * every half second between a separate preview fill and the normal fill, and can optionally fade
 * the whole box to invisible during the preview phase.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class CombatUnitHUDHealthBox : AnimatingPanel
    {
        [Header("Health Box")]
        [SerializeField] private Image fillImage;
        [SerializeField] private Slider slider;
        [SerializeField] private Image backgroundImage;

        [Header("Previewing")]
        [SerializeField] private CanvasGroup wholeBoxCanvasGroup;
        [SerializeField] private Image previewFillImage;
        [SerializeField] private Slider previewSlider;

        public float FillAmout { get { return fillAmount; } }

        public Color FillColour { get { return fillColour; } }

        public Color BackgroundColour { get { return backgroundColour; } }

        public float PreviewFillAmount { get { return previewFillAmount; } }

        public bool IsPreviewing { get { return isPreviewing; } }

        private float fillAmount;

        private Color fillColour;
        private Color backgroundColour;

        // The colours that this boxes are originally set up with. If an instance has custom colours but is reset to updated the view without specific colours,
        // those specific custom colours would still be used.
        // Example false behaviour: MeterBox makes 10 custom colour boxes. Meterbox is reset to 4 boxes, so boxes 5-10 are disabled.
        // Any use of UpdateView(fillAmount) would use boxes 5-10's custom colours rather than 1-4's colours
        private Color startingFillColour;
        private Color startingBackgroundColour;

        private float previewFillAmount;
        private bool previewFadeWholeBox;

        private bool isPreviewing;

        private RectTransform rectTransform;
        private Sequence tweenSequence;

        protected override void Init()
        {
            // The preview image starts hidden. The two refresh methods swap which of the two fill
            // images is enabled.
            previewFillImage.enabled = false;

            startingFillColour = fillImage.color;
            startingBackgroundColour = backgroundImage.color;

            base.Init();
        }

        public void UpdateView(float fillAmount = 1)
        {
            if (!isInitialized)
                Init();

            // Falls back to the colours recorded in Init instead of whatever custom colours were
            // last used.
            UpdateView(startingFillColour, startingBackgroundColour, fillAmount);
        }

        public void UpdateView(Color fillColour, Color backgroundColour, float fillAmount = 1)
        {
            if (!isInitialized)
                Init();

            this.fillColour = fillColour;
            this.backgroundColour = backgroundColour;
            this.fillAmount = fillAmount;

            RefreshView();
        }

        public void EnablePreview(bool doEnable, float previewFillAmount = 0, bool previewFadeWholeBox = false)
        {
            if (!isInitialized)
                Init();

            StopAllCoroutines();
            isPreviewing = doEnable;

            // Stored without clamping, even when disabling, so callers pass a fill already between
            // 0 and 1.
            this.previewFillAmount = previewFillAmount;
            this.previewFadeWholeBox = previewFadeWholeBox;

            if (doEnable)
            {
                StartCoroutine(DoPreview());
            }
            else
            {
                RefreshView();
            }
        }

        private void RefreshView()
        {
            fillImage.enabled = true;
            previewFillImage.enabled = false;

            SetFill(fillAmount);

            fillImage.color = fillColour;
            // The preview image shares the fill colour, so the swap looks like the same box with a
            // different amount.
            previewFillImage.color = fillColour;
            backgroundImage.color = backgroundColour;

            // Restores full opacity, undoing a whole-box fade from the preview phase.
            wholeBoxCanvasGroup.alpha = 1;
        }

        private void RefreshViewForPreview()
        {
            fillImage.enabled = false;
            previewFillImage.enabled = true;

            SetPreviewFill(previewFillAmount);

            // With previewFadeWholeBox the box disappears during the preview phase and returns in
            // the normal phase, so it blinks.
            wholeBoxCanvasGroup.alpha = previewFadeWholeBox ? 0 : 1;
        }

        /// <summary>
        /// Runs until StopAllCoroutines in the next EnablePreview call: half a second of preview,
        /// then half a second of the normal view.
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

        /// <summary>
        /// The slider takes priority; the image fill is used only when no slider is assigned.
        /// </summary>
        private void SetFill(float value)
        {
            if (slider != null)
            {
                slider.value = value;
            }
            else if (fillImage != null)
            {
                fillImage.fillAmount = value;
            }
        }

        private void SetPreviewFill(float value)
        {
            if (previewSlider != null)
            {
                previewSlider.value = value;
            }
            else if (previewFillImage != null)
            {
                previewFillImage.fillAmount = value;
            }
        }
    }
}
