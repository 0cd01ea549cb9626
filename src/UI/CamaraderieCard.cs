/*
 * Shows one camaraderie card as a navigable button and animates it through hover, selection and
 * being played. Configure copies an ICard's text, loads its artwork and frame sprites from
 * Resources and sets the affection icons. SetPosition, SetScaleAnimationValues and
 * SetMoveAnimationValues store the positions, scales and durations that SetInSelectedPosition and
 * Highlight later tween to. Public entry points run Init on demand while isInitialized is false,
 * so callers can use them early. scaleTween, moveTween and IsPlayingCardUsedAnimation are shared
 * by Highlight, PlayCardUsedAnimation and ResetState, which kills the tweens and restores scale
 * when the card is disabled or reconfigured.
 */
using DG.Tweening;
using Peltetix.SRRW.Engine.Camaraderie;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class CamaraderieCard : NavigableButton
    {
        public ICard Card { get; private set; }

        public bool AreHighlightEffectsEnabled { get; private set; } = true;
        public CanSelectCardReason CanSelectCardReason { get; private set; }
        public bool IsPlayingCardUsedAnimation { get; private set; }

        /// <summary>
        /// Set by the caller; Highlight shows the shadow on an unhighlighted card only when this is
        /// not 0.
        /// </summary>
        public int ChildIndex { get; set; }

        public Vector2 Dimensions => RectTransform.sizeDelta;

        [Header("Camaraderie Card")]
        [SerializeField] private Image cardImage;
        [SerializeField] private Image frameImage;
        [SerializeField] private Image frameImageMask;

        [Space(8)]
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI costText;
        [SerializeField] private TextMeshProUGUI descriptionText;

        [SerializeField] private GameObject targetTextRoot;
        [SerializeField] private TextMeshProUGUI targetText;
        [SerializeField] private List<GameObject> targetRequiredAffectionIcons;

        [SerializeField] private TextMeshProUGUI typeText;

        [SerializeField] private GameObject affectionAmountRoot;
        [SerializeField] private TextMeshProUGUI affectionAmountText;

        [SerializeField] private AnimatingPanel playableIndicator;
        [SerializeField] private GameObject cardPlayedAnimation;
        [SerializeField] private AnimatingPanel shadowPanel;
        [SerializeField] private AnimatingPanel selectedIndicator;

        [Space(8)]
        [SerializeField] private AnimatingPanel disabledIndicator;
        [SerializeField] private TextMeshProUGUI disabledText;

        /// <summary>
        /// Scale targets default to 1, so highlighting changes nothing visible until
        /// SetScaleAnimationValues supplies other values.
        /// </summary>
        private float scaleUpTarget = 1.0f;
        private float scaleUpTime = 0.1f;
        private float scaleDownTime = 0.1f;
        private float scaleDownTarget = 1.0f;

        private float moveToTargetPositionTime = 0.2f;
        private float moveToDefaultPositionTime = 0.2f;

        private Tween scaleTween;

        /// <summary>
        /// Reached in world space with DOMove, whereas defaultLocalPosition is restored in local
        /// space with DOLocalMove.
        /// </summary>
        private Vector3 selectedTargetPosition;
        private Vector3 defaultLocalPosition;

        /// <summary>
        /// Last selection move; killed by ResetState and PlayCardUsedAnimation so it cannot fight
        /// their changes to the transform.
        /// </summary>
        private Tween moveTween;

        protected override void Init()
        {
            playableIndicator?.SetVisible(false, 0);
            disabledIndicator.SetVisible(false, 0);
            disabledText.gameObject.SetActive(false);
            shadowPanel.SetVisible(false, 0);
            base.Init();
        }

        /// <summary>
        /// Resetting on disable stops a half-finished used animation and leaves normal scale and
        /// input enabled for when the card is shown again.
        /// </summary>
        private void OnDisable()
        {
            ResetState();
        }

        public void Configure(ICard card)
        {
            if (!isInitialized)
            {
                Init();
            }

            Card = card;

            // A null card is stored, but the display is left as it was; nothing is reset or
            // redrawn.
            if(Card == null)
            {
                return;
            }

            ResetState();
            UpdateText();
            UpdateImage();
            UpdateFrame();
            UpdateRequiredAffectionIcons();
        }

        public void SetPosition(Vector3 position, float time)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Remembered as the place SetInSelectedPosition(false) returns the card to.
            defaultLocalPosition = position;
            VisibilityControlPanel.SetPosition(position, time, true, Ease.OutQuad);
        }

        public void SetScaleAnimationValues(float scaleUpTime, float scaleUpTarget, float scaleDownTime, float scaleDownTarget)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.scaleUpTime = scaleUpTime;
            this.scaleUpTarget = scaleUpTarget;

            this.scaleDownTime = scaleDownTime;
            this.scaleDownTarget = scaleDownTarget;
        }

        public void SetMoveAnimationValues(float moveToTargetPositionTime, float returnToDefaultPositionTime, Vector3 targetPosition)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.moveToTargetPositionTime = moveToTargetPositionTime;
            this.moveToDefaultPositionTime = returnToDefaultPositionTime;

            selectedTargetPosition = targetPosition;
        }

        public void SetInSelectedPosition(bool doSet)
        {
            if(doSet)
            {
                // The selected indicator switches right away rather than waiting for the move to
                // finish.
                moveTween = Transform.DOMove(selectedTargetPosition, moveToTargetPositionTime);
                selectedIndicator.SetVisible(true);
            }
            else
            {
                moveTween = Transform.DOLocalMove(defaultLocalPosition, moveToDefaultPositionTime);
                selectedIndicator.SetVisible(false);
            }
        }

        public void SetIsCardPlayable(CanSelectCardReason canSelectCardReason, bool useAnimation)
        {
            if (!isInitialized)
            {
                Init();
            }

            CanSelectCardReason = canSelectCardReason;
            // The localised reason key is the prefix plus the enum member name, so a member named
            // X reads the key camaraderieCannotSelectCardReasonX.
            disabledText.gameObject.SetActive(CanSelectCardReason != CanSelectCardReason.CanSelect);
            if (CanSelectCardReason != CanSelectCardReason.CanSelect)
            {
                string stringKey = "camaraderieCannotSelectCardReason" + CanSelectCardReason.ToString();
                disabledText.text = Game.GetUIString(stringKey);
            }

            // Without animation the indicators get a 0 argument, the same form Init uses to hide
            // them instantly.
            if (useAnimation)
            {
                playableIndicator?.SetVisible(CanSelectCardReason == CanSelectCardReason.CanSelect);
                disabledIndicator?.SetVisible(CanSelectCardReason != CanSelectCardReason.CanSelect);
            }
            else
            {
                playableIndicator?.SetVisible(CanSelectCardReason == CanSelectCardReason.CanSelect, 0);
                disabledIndicator?.SetVisible(CanSelectCardReason != CanSelectCardReason.CanSelect, 0);
            }
        }

        public IEnumerator PlayCardUsedAnimation(Vector3 screenSpaceTarget, Vector3 worldSpaceTarget, GameObject cardEntersFireEffectPrefab, float time)
        {
            if (!isInitialized)
            {
                Init();
            }

            // A hidden card skips the whole animation, keeps its state and spawns no effect.
            if(!IsVisible)
            {
                yield break;
            }

            if(scaleTween != null)
            {
                scaleTween.Kill();
            }

            if(moveTween != null)
            {
                moveTween.Kill();
            }

            // The flag makes Highlight skip its scale tweens, and SetEnabled(false) blocks input
            // while the card flies away.
            IsPlayingCardUsedAnimation = true;
            SetEnabled(false);

            if(cardPlayedAnimation != null)
            {
                cardPlayedAnimation.SetActive(true);

                yield return Tools.GetPooledWaitForSeconds(0.4f);
            }

            // The path first moves vertically to the target height at the current local x, then on
            // to the target, smoothed as a Catmull-Rom curve at resolution 10; the target is
            // treated as a local position.
            Vector3[] path = new Vector3[2] { new Vector3(Transform.localPosition.x, screenSpaceTarget.y), screenSpaceTarget };
            Transform.DOLocalPath(path, time, PathType.CatmullRom, PathMode.Sidescroller2D, 10);
            // Scaling to 0.03 runs alongside the path over the same time, and only its completion
            // is awaited before the card is hidden.
            yield return Transform.DOScale(0.03f, time).WaitForCompletion();

            SetVisible(false);
            if(cardEntersFireEffectPrefab != null)
            {
                // The effect is placed at the world-space target, which can differ from the
                // screen-space target the path used.
                Instantiate(cardEntersFireEffectPrefab, worldSpaceTarget, Quaternion.identity);
            }

            IsPlayingCardUsedAnimation = false;
        }

        public void ShowShadow(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            shadowPanel.SetVisible(doShow);
        }

        public void EnableHighlightingEffects(bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            AreHighlightEffectsEnabled = doEnable;
            // Turning effects off snaps the card to the highlighted scale at once and hides the
            // shadow, since Highlight will no longer tween either.
            if (!doEnable)
            {
                Transform.localScale = Vector3.one * scaleUpTarget;
                ShowShadow(false);
            }
        }

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);

            // The old scale tween is killed before the early returns, so a blocked highlight still
            // halts any scaling in progress.
            if(scaleTween != null)
            {
                scaleTween.Kill();
            }

            if(IsPlayingCardUsedAnimation)
            {
                return;
            }

            if(!AreHighlightEffectsEnabled)
            {
                return;
            }

            if (IsHighlighted)
            {
                scaleTween = Transform.DOScale(scaleUpTarget, scaleUpTime);
                ShowShadow(false);
            }
            else
            {
                scaleTween = Transform.DOScale(scaleDownTarget, scaleDownTime);
                // The card with ChildIndex 0 shows no shadow when unhighlighted; others do, and
                // highlighted cards always hide it.
                ShowShadow(ChildIndex != 0);
            }
        }

        private void ResetState()
        {
            // Stops coroutines started on this component, including a running
            // PlayCardUsedAnimation, before its flag and scale are cleared.
            StopAllCoroutines();

            if(scaleTween != null)
            {
                scaleTween.Kill();
            }

            if(moveTween != null)
            {
                moveTween.Kill();
            }

            IsPlayingCardUsedAnimation = false;
            Transform.localScale = Vector3.one * scaleDownTarget;
            cardPlayedAnimation?.SetActive(false);
            SetEnabled(true);
        }

        private void UpdateText()
        {
            nameText.text = Card.Name;
            costText.text = Tools.GetPooledStringFromInt(Card.Cost);
            descriptionText.text = Card.Description;
            typeText.text = Card.Type;
            targetText.text = Card.TargetDescription;
            // Target text is hidden when TargetDescription is null or empty, and the affection
            // badge when GainAffection is 0.
            targetTextRoot.SetActive(!string.IsNullOrEmpty(targetText.text));
            affectionAmountText.text = Tools.GetPooledStringFromInt(Card.GainAffection);
            affectionAmountRoot.SetActive(Card.GainAffection != 0);
        }

        private void UpdateImage()
        {
            // Resources.Load returns null for a missing path, which leaves the card with no
            // sprite; the frames below keep their previous sprite instead.
            cardImage.sprite = Resources.Load<Sprite>(System.IO.Path.Combine(UIResourcePaths.CAMARADERIE_CARD_IMAGES, Card.Image));
        }

        private void UpdateFrame()
        {
            var frameImage = Resources.Load<Sprite>(System.IO.Path.Combine(UIResourcePaths.CAMARADERIE_FRAME_IMAGES, Card.Frame));
            if(frameImage != null)
            {
                this.frameImage.sprite = frameImage;
            }

            var frameImageMask = Resources.Load<Sprite>(System.IO.Path.Combine(UIResourcePaths.CAMARADERIE_FRAME_MASK_IMAGES, Card.Frame));
            if (frameImageMask != null)
            {
                this.frameImageMask.sprite = frameImageMask;
            }
        }

        private void UpdateRequiredAffectionIcons()
        {
            float requiredAffection = Card.TargetRequiredAffectionLevel;
            int indicatorAmount;
            // Each full 25 affection adds one icon, capped at 4: 60 gives 2, 99 gives 3, 100 or
            // more gives 4, below 25 none.
            if (requiredAffection >= 100)
            {
                indicatorAmount = 4;
            }
            else if (requiredAffection >= 75)
            {
                indicatorAmount = 3;
            }
            else if (requiredAffection >= 50)
            {
                indicatorAmount = 2;
            }
            else if (requiredAffection >= 25)
            {
                indicatorAmount = 1;
            }
            else
            {
                indicatorAmount = 0;
            }

            // The first indicatorAmount icons in list order are shown and the rest hidden; with
            // fewer icons than that in the list, all of them show.
            for(int i = 0, count = targetRequiredAffectionIcons.Count; i < count; i += 1)
            {
                targetRequiredAffectionIcons[i].SetActive(i < indicatorAmount);
            }
        }
    }
}
