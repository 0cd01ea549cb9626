/*
 * Animates a RectTransform between its authored layout and a collapsed size using DOTween,
 * collapsing the width, the height or both. Initialize captures the original anchors, offsets and
 * rect, and builds tween IDs for this instance. Opening and closing each kill the other's tween by
 * that ID before starting their own. Both first re-anchor the rect to its centre, so that
 * sizeDelta equals its visible size, and every tween step is snapped down to a pixel multiple.
 * When opening completes, the original anchors and offsets are restored, while closing leaves the
 * centred anchors in place.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW
{
    [RequireComponent(typeof(RectTransform))]
    public class RectTransformSizeAnimator : MonoBehaviour
    {
        public enum Mode
        {
            WidthOnly,
            HeightOnly,
            WidthAndHeight,
            Random
        }

        /// <summary>
        /// After a WidthOnly or HeightOnly close one axis keeps its size, so this reads false even
        /// though the rect is invisible.
        /// </summary>
        public bool IsSizeZero => myRectTransform.sizeDelta == Vector2.zero;

        [SerializeField] private bool startAtSizeZero;
        private bool initialized = false;
        private RectTransform myRectTransform;
        private Vector2 originalAnchorMin, originalAnchorMax, originalOffsetMin, originalOffsetMax;
        private Rect originalRect;
        private string animateToZeroID, animateToDefaultID;

        /// <summary>
        /// Step size in pixels for the snapping in TweenSetter; values below 1 are raised to 1
        /// there.
        /// </summary>
        public int pixelIncrementWhenAnimating = 3;
        [Header("Open Animation")]
        [SerializeField] private float openTransitionTime = 1f;
        [SerializeField] private Ease openEase = Ease.Linear;
        [SerializeField] private Mode openAnimationMode = Mode.Random;
        [Header("Close Animation")]
        [SerializeField] private float closeTransitionTime = 0.5f;
        [SerializeField] private Ease closeEase = Ease.Linear;
        [SerializeField] private Mode closeAnimationMode = Mode.Random;
        public Action OnStartAnimateToDefaultSize = () => {};
        public Action OnCompleteAnimateToDefaultSize = () => {};
        public Action OnStartAnimateToSizeZero = () => {};
        public Action OnCompleteAnimateToSizeZero = () => {};

        /// <summary>
        /// Awake skips this when it has already run, so an early external call is not followed by a
        /// second capture that would record the collapsed layout as the original one.
        /// </summary>
        public void Initialize()
        {
            myRectTransform = GetComponent<RectTransform>();
            originalAnchorMax = myRectTransform.anchorMax;
            originalAnchorMin = myRectTransform.anchorMin;
            originalOffsetMax = myRectTransform.offsetMax;
            originalOffsetMin = myRectTransform.offsetMin;
            originalRect = myRectTransform.rect;
            // Reseeds the shared UnityEngine.Random state with a value drawn from it, then uses
            // two more draws to make this instance's tween IDs differ from those of other
            // instances.
            UnityEngine.Random.InitState(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            animateToDefaultID = "animateToDefault" + UnityEngine.Random.value.ToString();
            animateToZeroID = "animateToZero" + UnityEngine.Random.value.ToString();
            if (startAtSizeZero)
            {
                // Collapses with a zero-length tween, so the starting layout is captured before
                // the rect is hidden.
                AnimateToSizeZero(0f, Mode.Random);
            }
            initialized = true;
        }

        private void Awake()
        {
            if (!initialized)
            {
                Initialize();
            }
        }

        public void Open()
        {
            AnimateToDefaultSize(openTransitionTime, openAnimationMode);
        }

        /// <summary>
        /// The chosen mode decides the starting size. WidthOnly starts at zero width and full
        /// height, so only the width grows; HeightOnly does the reverse. WidthAndHeight, through
        /// the default case, starts from zero on both axes. The tween then drives sizeDelta to the
        /// original rect size.
        /// </summary>
        public void AnimateToDefaultSize(float time, Mode animateMode = Mode.Random)
        {
            // Passing false stops a running close without firing its completion, so
            // OnCompleteAnimateToSizeZero does not fire when the rect is reopened mid-close.
            DOTween.Kill(animateToZeroID, false);
            OnStartAnimateToDefaultSize();
            if (animateMode == Mode.Random)
            {
                animateMode = GetRandomMode();
            }
            Vector2 endValue;
            switch (animateMode)
            {
                default:
                    endValue = Vector2.zero;
                    break;
                case Mode.WidthOnly:
                    endValue = new Vector2(0f, originalRect.height);
                    break;
                case Mode.HeightOnly:
                    endValue = new Vector2(originalRect.width, 0f);
                    break;
            }
            myRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            myRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            myRectTransform.sizeDelta = endValue;
            DOTween.To(() => myRectTransform.sizeDelta, // getter
                              x => TweenSetter(x), // setter
                              originalRect.size, // end value
                              time) // duration
                 .SetEase(openEase)
                 .SetId(animateToDefaultID)
                 .OnComplete(OnAnimateToDefaultComplete);
        }

        /// <summary>
        /// Does nothing before Initialize, because the rect and the tween IDs are not set up yet.
        /// </summary>
        public void Close()
        {
            if (!initialized)
            {
                return;
            }
            AnimateToSizeZero(closeTransitionTime, closeAnimationMode);
        }

        public void AnimateToSizeZero(float time = 1f, Mode animateMode = Mode.Random)
        {
            DOTween.Kill(animateToDefaultID, false);
            OnStartAnimateToSizeZero();
            // Starts from the current visible rect, so a close that interrupts an opening shrinks
            // from the partially grown size.
            Rect startRect = myRectTransform.rect;
            myRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            myRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            myRectTransform.sizeDelta = new Vector2(startRect.width, startRect.height);
            if (animateMode == Mode.Random)
            {
                animateMode = GetRandomMode();
            }

            Vector2 endValue;
            switch (animateMode)
            {
                default:
                    endValue = Vector2.zero;
                    break;
                case Mode.WidthOnly:
                    endValue = new Vector2(0f, myRectTransform.sizeDelta.y);
                    break;
                case Mode.HeightOnly:
                    endValue = new Vector2(myRectTransform.sizeDelta.x, 0f);
                    break;
            }

            DOTween.To(() => myRectTransform.sizeDelta, // getter
                              x => TweenSetter(x), // setter
                              endValue, // end value
                              time) // duration
                 .SetEase(closeEase)
                 .SetId(animateToZeroID)
                 .OnComplete(OnAnimateToZeroComplete);
        }

        /// <summary>
        /// Range with int bounds excludes 3, so this yields WidthOnly, HeightOnly or WidthAndHeight
        /// and never Random itself.
        /// </summary>
        private Mode GetRandomMode()
        {
            return (Mode)UnityEngine.Random.Range(0, 3);
        }
        
        private void ResetRectTransform()
        {
            myRectTransform.anchorMax = originalAnchorMax;
            myRectTransform.anchorMin = originalAnchorMin;
            myRectTransform.offsetMax = originalOffsetMax;
            myRectTransform.offsetMin = originalOffsetMin;
        }

        /// <summary>
        /// Truncates each component to an int and rounds it down to a multiple of the increment.
        /// For example, 100.7 with an increment of 3 becomes 100, then 100 - 1 = 99. Clamping the
        /// increment to 1 first keeps the modulo from dividing by zero.
        /// </summary>
        private void TweenSetter(Vector2 value)
        {
            if (pixelIncrementWhenAnimating < 1)
            {
                pixelIncrementWhenAnimating = 1;
            }
            int x = (int)value.x;
            int y = (int)value.y;
            int newX = x - (x % pixelIncrementWhenAnimating);
            int newY = y - (y % pixelIncrementWhenAnimating);
            myRectTransform.sizeDelta = new Vector2(newX, newY);
        }

        /// <summary>
        /// Restoring the original anchors and offsets returns the rect to its stretched layout, so
        /// it follows parent resizes again after opening.
        /// </summary>
        private void OnAnimateToDefaultComplete()
        {
            ResetRectTransform();
            OnCompleteAnimateToDefaultSize();
        }

        private void OnAnimateToZeroComplete()
        {
            OnCompleteAnimateToSizeZero();
        }
    }
}
