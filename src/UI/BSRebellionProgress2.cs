/*
 * Plays a scripted, self-running rebellion progress reveal once the panel's show animation
 * finishes. ShowAnimationComplete first restores the widgets through SetStartingState, then builds
 * one DOTween sequence. In it the day/hour/minute readout counts forward, the purple bar flickers
 * and vanishes, and the white bar shrinks while its number counts down. A promotion popup then
 * pulses in and out before two mission prompts start flashing in endless loops. The tween setters
 * share the purpleThresholdFill and lastPurpleTweenValue fields, and SetStartingState kills the
 * looping tweens so that reshowing the panel starts from the same picture.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class BSRebellionProgress2 : FadeInAndOutPanel
    {
        [SerializeField]
        private RectTransform background;
        [SerializeField]
        private TextMeshProUGUI dayValue;
        [SerializeField]
        private TextMeshProUGUI hourValue;
        [SerializeField]
        private TextMeshProUGUI minuteValue;
        [SerializeField]
        private Image purpleProgressBar;
        [SerializeField]
        private RectTransform whiteProgressBar;
        [SerializeField]
        private TextMeshProUGUI whiteProgressBarValue;
        [SerializeField]
        private TextMeshProUGUI rebelPresence1;
        [SerializeField]
        private TextMeshProUGUI rebelPresence2;
        [SerializeField]
        private CanvasGroup promotionPopup;
        [SerializeField]
        private Image promotionBGFade;
        [SerializeField]
        private Image startMissionFlash;
        [SerializeField]
        private Image abandonMissionFlash;

        /// <summary>
        /// Captured once in Init, before any animation runs, so SetStartingState can put the
        /// background back on every reshow.
        /// </summary>
        private Vector3 bgStartingPosition;
        /// <summary>
        /// Running total of purple tween progress since the bar last toggled; compared against 0.06
        /// in PurpleProgressTweenSetter.
        /// </summary>
        private float purpleThresholdFill = 0;
        /// <summary>
        /// Previous value passed to PurpleProgressTweenSetter, used to turn absolute tween values
        /// into per-update deltas.
        /// </summary>
        private float lastPurpleTweenValue = 0;

        protected override void Init()
        {
            bgStartingPosition = background.position;
            SetStartingState();
            base.Init();
        }

        protected override void ShowAnimationComplete()
        {
            base.ShowAnimationComplete();
            SetStartingState();
            var sequence = DOTween.Sequence();
            sequence.AppendInterval(1f);
            // 4680 minutes traces as 3 days, 6 hours, 0 minutes in TimeTweenSetter, matching the
            // 3/6/0 readout SetStartingState writes, so the count starts without a jump; 48240
            // minutes ends at 33 days, 12 hours, 0 minutes.
            float startTimeMinutes = 4680f;
            float endTimeMinutes = 48240f;
            sequence.Append(DOTween.To(() => startTimeMinutes, (x) => TimeTweenSetter(x), endTimeMinutes, 2f).SetEase(Ease.InQuart));
            // The tween value only drives flicker timing and the bar's fill is never changed; on
            // completion the bar is hidden, whatever toggle state it was left in.
            sequence.Append(DOTween.To(() => 0f, (x) => PurpleProgressTweenSetter(x), 1f, 2f).SetEase(Ease.InQuart).OnComplete(() => { purpleProgressBar.enabled = false; }));
            sequence.AppendInterval(0.7f);
            // Shrinks the white bar from the 128 height set in SetStartingState to 77, while the
            // joined tween counts its label from 40 down to 26 over the same second.
            sequence.Append(whiteProgressBar.DOSizeDelta(new Vector2(whiteProgressBar.sizeDelta.x, 77), 1).SetEase(Ease.InOutQuad));
            sequence.Join(DOTween.To(() => 40f, (x) => WhiteProgressBarValueTweenSetter(x), 26f, 1).SetEase(Ease.InOutQuad));
            sequence.AppendInterval(0.2f);
            // When the popup has faded in, the backdrop is snapped to half alpha, then fades out
            // and grows to 3x over one second.
            sequence.Append(promotionPopup.DOFade(1, 0.2f).SetEase(Ease.InQuad).OnComplete(() =>
            {
                promotionBGFade.color = new Color(promotionBGFade.color.r, promotionBGFade.color.g, promotionBGFade.color.b, 0.5f);
                promotionBGFade.DOFade(0, 1).SetEase(Ease.Linear);
                promotionBGFade.transform.DOScale(Vector3.one * 3f, 1f);
            }));
            // After a 2 second hold the popup fades out; only then do both mission flashes start,
            // yoyoing between their current alpha and 1 with -1 (endless) loops until
            // SetStartingState kills them.
            sequence.Append(promotionPopup.DOFade(0, 1.5f).SetEase(Ease.Linear).SetDelay(2f).OnComplete(() =>
            {
                startMissionFlash.DOFade(1, 0.7f).SetEase(Ease.Linear).SetLoops(-1, LoopType.Yoyo);
                abandonMissionFlash.DOFade(1, 0.7f).SetEase(Ease.Linear).SetLoops(-1, LoopType.Yoyo);
            }));
        }

        private void TimeTweenSetter(float minutes)
        {
            // Integer splits of the minute count: for 4680, day = 3, hour = 78 % 24 = 6, minute =
            // 4680 - 4320 - 360 = 0.
            int day = (int)(minutes / 60 / 24);
            int hour = ((int)((minutes / 60)) % 24);
            int minute = (int)minutes - day * 24 * 60 - hour * 60;
            dayValue.text  = Tools.GetPooledStringFromTimeInt(day);
            hourValue.text = Tools.GetPooledStringFromTimeInt(hour);
            minuteValue.text = Tools.GetPooledStringFromTimeInt(minute);
        }

        private void PurpleProgressTweenSetter(float value)
        {
            // Adds only the change since the last update, so toggles come about every 0.06 of
            // progress, around 16 over the full 0 to 1 run, and bunch together near the end as
            // InQuart speeds up.
            purpleThresholdFill = purpleThresholdFill + (value - lastPurpleTweenValue);
            if(purpleThresholdFill > 0.06f)
            {
                purpleProgressBar.enabled = !purpleProgressBar.enabled;
                purpleThresholdFill = 0;
            }
            lastPurpleTweenValue = value;
        }

        private void WhiteProgressBarValueTweenSetter(float value)
        {
            whiteProgressBarValue.text = Tools.GetPooledStringFromTimeInt((int)(value));
            // Once the count drops below 30 the teal highlight moves from rebelPresence1 to
            // rebelPresence2, the reverse of the colours set in SetStartingState.
            if(value < 30)
            {
                rebelPresence2.color = new Color32(135, 255, 237, 255);
                rebelPresence1.color = Color.white;
            }
        }

        private void SetStartingState()
        {
            background.DOKill();
            background.position = bgStartingPosition;
            dayValue.text = Tools.GetPooledStringFromTimeInt(3);
            hourValue.text = Tools.GetPooledStringFromTimeInt(6);
            minuteValue.text = Tools.GetPooledStringFromTimeInt(0);

            lastPurpleTweenValue = 0;
            purpleProgressBar.enabled = true;
            whiteProgressBar.sizeDelta = new Vector2(whiteProgressBar.sizeDelta.x, 128);
            whiteProgressBarValue.text = Tools.GetPooledStringFromInt(40);
            rebelPresence1.color = new Color32(135, 255, 237, 255);
            rebelPresence2.color = Color.white;

            promotionPopup.alpha = 0;
            // The popup backdrop and both flashes may still be tweening, the flashes endlessly, so
            // their tweens are killed before alpha and scale go back to hidden values.
            promotionBGFade.DOKill();
            promotionBGFade.transform.DOKill();
            promotionBGFade.color = new Color(promotionBGFade.color.r, promotionBGFade.color.g, promotionBGFade.color.b, 0);
            promotionBGFade.transform.localScale = Vector3.one;
            startMissionFlash.DOKill();
            abandonMissionFlash.DOKill();
            startMissionFlash.color = new Color(startMissionFlash.color.r, startMissionFlash.color.g, startMissionFlash.color.b, 0);
            abandonMissionFlash.color = new Color(abandonMissionFlash.color.r, abandonMissionFlash.color.g, abandonMissionFlash.color.b, 0);
        }
    }
}
