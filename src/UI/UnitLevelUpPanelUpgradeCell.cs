/*
 * A level-up upgrade line that fades in while sliding from an offset to its anchor, and hides at
 * once.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class UnitLevelUpPanelUpgradeCell : MonoBehaviour
    {
        public bool IsVisible { get; private set; }
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform motionRoot;
        [SerializeField] private TextMeshProUGUI text;

        [SerializeField] private Vector2 showFromOffset;
        public void Show(string text, float time)
        {
            // Killing the running tweens first lets Show be called again mid-animation. It then
            // restarts from alpha 0 at showFromOffset instead of fighting the old tweens.
            canvasGroup.DOKill();
            motionRoot.DOKill();
            gameObject.SetActive(true);
            this.text.text = text;
            this.canvasGroup.alpha = 0f;
            this.motionRoot.anchoredPosition = showFromOffset;
            canvasGroup.DOFade(1, time).SetEase(Ease.InQuad);
            motionRoot.DOAnchorPos(Vector2.zero, time).SetEase(Ease.InQuad);
            IsVisible = true;
        }

        public void Hide()
        {
            this.gameObject.SetActive(false);
            IsVisible = false;
        }
    }
}
