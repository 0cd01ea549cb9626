/*
 * Plays a scripted timeline reveal when the panel finishes showing: after SetStartingState resets
 * it, the background drifts slowly left while a sequence blinks the selector, fades in the panel,
 * widens the white bar and finally fades in the button. Init hooks the confirm input to
 * OnConfirmButtonPressed, which returns at once while the button is still invisible.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class BSRebellionTimeline2 : FadeInAndOutPanel
    {
        [SerializeField]
        private RectTransform background;
        [SerializeField]
        private RectTransform whiteProgressBar;
        [SerializeField]
        private Image selector;
        [SerializeField]
        private Image panel;
        [SerializeField]
        private CanvasGroup button;
        [SerializeField]
        private BasicUIInputListener inputListener;

        private Vector3 bgStartingPosition;

        protected override void Init()
        {
            bgStartingPosition = background.position;
            SetStartingState();
            inputListener.OnConfirm += OnConfirmButtonPressed;
            base.Init();
        }

        protected override void ShowAnimationComplete()
        {
            base.ShowAnimationComplete();
            SetStartingState();
            // Slides the background 1920 units left over 4 * 60 = 240 seconds, separately from the
            // sequence; SetStartingState kills this tween and restores the stored position.
            background.DOLocalMoveX(background.position.x - 1920f, 4f * 60).SetEase(Ease.Linear);
            var sequence = DOTween.Sequence();
            sequence.AppendInterval(1f);
            // Seven yoyo loops of 0.3 s, an odd count, end on alpha 1, leaving the selector shown
            // after about 2.1 s of blinking.
            sequence.Append(selector.DOFade(1, 0.3f).SetEase(Ease.Linear).SetLoops(7, LoopType.Yoyo));
            sequence.Append(panel.DOFade(1, 0.5f).SetEase(Ease.InQuad));
            sequence.AppendInterval(0.7f);
            sequence.Append(whiteProgressBar.DOSizeDelta(new Vector2(309, whiteProgressBar.sizeDelta.y), 1).SetEase(Ease.InOutQuad));
            sequence.AppendInterval(0.2f);
            sequence.Append(button.DOFade(1, 0.3f).SetEase(Ease.InQuad));
        }

        private void SetStartingState()
        {
            background.DOKill();
            background.position = bgStartingPosition;
            selector.color = new Color(selector.color.r, selector.color.g, selector.color.b, 0);
            panel.color = new Color(panel.color.r, panel.color.g, panel.color.b, 0);
            button.alpha = 0;
            // Starting width that the sequence later widens to 309.
            whiteProgressBar.sizeDelta = new Vector2(170.77f, whiteProgressBar.sizeDelta.y);
        }

        private void OnConfirmButtonPressed()
        {
            if(button.alpha <= 0) { return; }
        }
    }
}
