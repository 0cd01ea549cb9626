/*
 * Animates a UI panel between shown and hidden by tweening up to four optional parts with DOTween:
 * a CanvasGroup's alpha, a translation root, a scale root and a rotation root. Each part's
 * settings come from a preset asset unless the matching override flag is set or no preset is
 * assigned, in which case the inline AnimatingPanelOverride values are used. When the panel is at
 * rest, SetVisible records its rest pose. A show then snaps each part to its "from" value and
 * tweens it back to rest, while a hide tweens from rest to the "to" value. Every tween reports to
 * OnShowHideTweenComplete, which finishes only once all pending flags are clear, then restores the
 * rest pose, sets the GameObject active or inactive and raises the show or hide event. A request
 * made mid-animation either rewinds the running tweens or restarts them, depending on the
 * interrupt mode.
 */
using System;
using UnityEngine;
using DG.Tweening;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Show/Hide animations for UI panels with various optional effects.
    /// </summary>
	public class AnimatingPanel : GameMonoBehaviour, IPooledObject
	{
        /// <summary>
        /// None leaves the panel as it was placed. HideIfVisible makes Init call SetVisible(false,
        /// 0), and because the time is zero the duplicate-request checks are skipped, so the
        /// instant hide runs even if the panel is already inactive.
        /// </summary>
        public enum StartupAction { None, HideIfVisible }

        /// <summary>
        /// The two Interrupting states mean a transition was reversed partway:
        /// InterruptingAnimateIn is a hide that arrived during a show, and InterruptingAnimateOut
        /// is a show that arrived during a hide.
        /// </summary>
        public enum PanelState { Invisible, Visible, AnimatingIn, AnimatingOut, InterruptingAnimateIn, InterruptingAnimateOut }

		
		[Header("Show Hide Transition")]

		[SerializeField]
		private AnimatingPanelPresetAsset animateInFromPreset;

		[SerializeField]
		private AnimatingPanelPresetAsset animateOutToPreset;

		[SerializeField]
		private StartupAction startupAction;
        public PanelState State { get; private set; }
        public bool IsAnimatingInOrOut { get { return State != PanelState.Invisible && State != PanelState.Visible; } }
        public bool IsVisible {
            get {
                if (!isDestroyed && gameObject.activeInHierarchy) {
                    // InterruptingAnimateOut counts as visible because the panel is heading back
                    // to shown, while InterruptingAnimateIn does not because it is heading to
                    // hidden.
                    if (State == PanelState.AnimatingIn || State == PanelState.Visible || State == PanelState.InterruptingAnimateOut) { 
                        return true; 
                    }
                    return false;
                }
                return false;
            }
        }

		[SerializeField, Space(10)]
		private CanvasGroup canvasGroup;

		[SerializeField]
		private Transform translationRoot;

		[SerializeField]
		private Transform scaleRoot;

		[SerializeField]
		private Transform rotationRoot;

		
		[SerializeField, Space(10)]
		private AnimatingPanelOverride animateInFromOverrides;

		[SerializeField]
		private AnimatingPanelOverride animateOutToOverrides;


		[SerializeField, Space(10), InspectorButton("DebugSetVisible", true)]
		private bool debugToggleVisible;

        protected bool isInitialized;
        protected bool isDestroyed;
        private GameObject myGameObject;
        private Transform myTransform;
        private RectTransform myRectTransform;

        /// <summary>
        /// Rest-pose values are captured only while the panel is Visible or Invisible. Hide tweens
        /// start from them, show tweens end at them, and they are written back when a transition
        /// completes.
        /// </summary>
        private float startingAlpha;
        private Vector3 startingPosition;
        private Vector3 startingLocalPosition;
        private Vector3 startingScale;
        private Vector3 startingLocalRotation;
        private bool startingBlocksRaycastState;

        /// <summary>
        /// One flag per animated part. Each is set when its tween starts and cleared in that
        /// tween's complete or rewind callback, so the shared completion handler can wait for the
        /// slowest part.
        /// </summary>
        private bool isWaitingForFadeTween;
        private bool isWaitingForTranslationTween;
        private bool isWaitingForScaleTween;
        private bool isWaitingForRotationTween;
        
        private bool debugToggleVisibleState;
        /// <summary>
        /// Holds Time.time of the latest SetVisible call. The next call compares against it to tell
        /// whether both requests came in the same frame.
        /// </summary>
        private float currentSetVisibleTime;

        public Transform Transform {
            get {
                // GetComponent runs only while the cache is null, and Unity's null check also
                // treats a destroyed component as null.
                if (myTransform == null) { myTransform = GetComponent<Transform>(); }
                return myTransform;
            }
        }

        public RectTransform RectTransform {
            get {
                if (myRectTransform == null) { myRectTransform = GetComponent<RectTransform>(); }
                return myRectTransform;
            }
        }

        /// <summary>
        /// Each event starts with an empty delegate, so it can be invoked without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action OnSetPositionComplete = delegate { };
        public event Action OnShowAnimationComplete = delegate { };
        public event Action OnHideAnimationComplete = delegate { };

        public Vector2 SizeDelta {
            get {
                // Init runs first so the size can be read before Awake has run.
                if (!isInitialized) { Init(); }
                return RectTransform.sizeDelta;
            }
        }

        /// <summary>
        /// Gets the width and height of the RectTransform's rect.
        /// </summary>
        public Vector2 Size {
            get {
                if (!isInitialized) { Init(); }
                return RectTransform.rect.size;
            }
        }

        public float DefaultAnimateInTime { get {
                // The override's time wins when its flag is set or no preset exists. For example,
                // with a preset time of 0.3 and the flag off, this returns 0.3; with no preset, it
                // returns the override's animationTime whatever the flag says.
                if (animateInFromOverrides.overrideTime || animateInFromPreset == null) {
                    return animateInFromOverrides.animationTime;
                }
                return animateInFromPreset.animationTime;
            } }

        public float DefaultAnimateOutTime {
            get {
                if (animateOutToOverrides.overrideTime || animateOutToPreset == null) {
                    return animateOutToOverrides.animationTime;
                }
                return animateOutToPreset.animationTime;
            }
        }

        private void Awake() {
            if (!isInitialized) { Init(); }
        }

        private void OnDestroy() {
            isDestroyed = true;
        }

        /// <summary>
        /// Initializes the Animating Panel to store the state for restoration after animation.
        /// </summary>
        protected virtual void Init() {
            // The starting state comes from activeSelf, so a panel that starts inactive is treated
            // as Invisible and is not animated until shown.
            myGameObject = gameObject;
            State = myGameObject.activeSelf ? PanelState.Visible : PanelState.Invisible;

            CaptureAllStartingValues();
            // isInitialized is set before the startup hide, because SetVisible calls Init while
            // the flag is still false and would otherwise loop back into it.
            isInitialized = true;

            if (startupAction == StartupAction.HideIfVisible) {
                SetVisible(false, 0);
            }
        }

        /// <summary>
        /// Sets the position of the panel.
        /// </summary>
        /// <param name="position">The target position.</param>
        /// <param name="time">The tween duration for the position transition.</param>
        /// <param name="isLocalSpace">Optional: Is the transition in local space? Defaults to false for world space.</param>
        public void SetPosition(Vector3 position, float time = 0f, bool isLocalSpace = false, Ease ease = Ease.OutQuad) {
            // Runs on the component's own Transform, separately from the show/hide roots. DOKill
            // cancels any earlier tween on that Transform so two moves never compete.
            if (!isInitialized) { Init(); }

            if (Transform == null) { return; } // ignore if destroyed

            Transform.DOKill(); // cancel in-progress position transitions.

            OnMoveBegin();
            // While the panel is Invisible, the move is applied at once, because a tween would run
            // on an object that is not shown. OnSetPositionComplete fires in both branches.
            if (time <= 0 || State == PanelState.Invisible) {
                // Position instant if no time specified or animation is disabled.
                if (isLocalSpace) {
                    Transform.localPosition = position;
                }
                else {
                    Transform.position = position;
                }
                OnSetPositionTweenComplete();
            }
            else {
                if (isLocalSpace) {
                    Transform.DOLocalMove(position, time)
                        .SetEase(ease)
                        .OnComplete(OnSetPositionTweenComplete);
                }
                else {
                    Transform.DOMove(position, time)
                        .SetEase(ease)
                        .OnComplete(OnSetPositionTweenComplete);
                }              
            }
        }

        /// <summary>
        /// Chooses the duration with the same rule as DefaultAnimateInTime and
        /// DefaultAnimateOutTime, then passes it to the two-argument overload.
        /// </summary>
        public void SetVisible(bool isVisible) {
            if (!isInitialized) { Init(); }
            if (myGameObject == null) { return; } // ignore if destroyed

            float animationTime = 0;
            if (!isVisible) {
                // Animate out
                if (animateOutToPreset != null && !animateOutToOverrides.overrideTime) {
                    animationTime = animateOutToPreset.animationTime;
                } else {
                    animationTime = animateOutToOverrides.animationTime;
                }
            } else {
                // animate in
                if (animateInFromPreset != null && !animateInFromOverrides.overrideTime) {
                    animationTime = animateInFromPreset.animationTime;
                } else {
                    animationTime = animateInFromOverrides.animationTime;
                }
            }
            SetVisible(isVisible, animationTime);
        }

        /// <summary>
        /// Sets the visibility of the Panel.
        /// </summary>
        /// <param name="isVisible">Targeted visibility of the panel.</param>
        /// <param name="animationTime">Time in seconds to play the animation.</param>
        public void SetVisible(bool isVisible, float animationTime) {
            if (!isInitialized) { Init(); }
            if (myGameObject == null) { return; } // ignore if destroyed

            // Saved before being overwritten so the reverse-interrupt branch can compare the
            // previous request's time with the current one.
            var previousSetVisibleTIme = currentSetVisibleTime;

            currentSetVisibleTime = Time.time;

            // Ignore this set visible request if we are either
            // visible and trying to become visible again
            // visible and trying become animating in again.
            if (animationTime > 0) { 
                // Only an animated request is dropped as a duplicate. A zero-time request is
                // always applied, which lets callers snap the panel into place during a
                // transition.
                if (isVisible && State == PanelState.Visible) { return; }
                if (isVisible && State == PanelState.AnimatingIn) { return; }
            }

            // Ignore this set visible request if we are either
            // invisible and trying to become invisible again
            // visible and trying to become animating out again.
            if (animationTime > 0) { 
                if (!isVisible && State == PanelState.Invisible) { return; }
                if (!isVisible && State == PanelState.AnimatingOut) { return; }
            }

            // If this set visible call isn't an intended interrupt calla
            // Capture what this panel's current values are for animation restoration
            if (State == PanelState.Visible || State == PanelState.Invisible) {
                CaptureAllStartingValues();
            }

            // The old state is kept to detect a direction change. For example, AnimatingIn
            // followed by a hide request becomes InterruptingAnimateIn, not AnimatingOut.
            var currentState = State;

            State = isVisible ? PanelState.AnimatingIn : PanelState.AnimatingOut;

            // Only a plain AnimatingIn or AnimatingOut becomes an Interrupting state. A further
            // reversal from an Interrupting state ends as plain AnimatingIn or AnimatingOut, which
            // takes the restart path below instead of a rewind.
            if (currentState == PanelState.AnimatingIn && State == PanelState.AnimatingOut) {
                State = PanelState.InterruptingAnimateIn;
            } else if (currentState == PanelState.AnimatingOut && State == PanelState.AnimatingIn) {
                State = PanelState.InterruptingAnimateOut;
            }

            if (isVisible) {
                OnShowBegin();
            }
            else {
                OnHideBegin();
            }

            // no animation time, set visibility now
            if (animationTime <= 0 ||
                canvasGroup == null &&
                translationRoot == null &&
                scaleRoot == null &&
                rotationRoot == null) {
                ClearAllSetVisibleTweens();
                OnShowHideTweenComplete(isVisible);
            } else {
                // start animation, turn off after animation is done
                myGameObject.SetActive(true);

                if (IsCurrentStateAReverseInterruptSituation()) {
                    // When the previous request came in the same frame, the transition is
                    // completed at once at the new target instead of being rewound.
                    if (previousSetVisibleTIme == Time.time) {
                        ClearAllSetVisibleTweens();
                        OnShowHideTweenComplete(isVisible);
                    } else {
                        // The rewound tweens complete through their OnRewind callbacks, which pass
                        // the opposite of the visibility each tween was built for, and that
                        // opposite is the new target.
                        ReverseSetVisibleTweens();
                    }
                } else {
                    // A non-reversing interrupt or a fresh transition kills whatever is running
                    // and builds new tweens. Each Update method that has a part assigned sets its
                    // waiting flag, so completion waits for all of them.
                    ClearAllSetVisibleTweens();

                    UpdateFade(isVisible, animationTime);
                    UpdateTranslation(isVisible, animationTime);
                    UpdateScale(isVisible, animationTime);
                    UpdateRotation(isVisible, animationTime);
                }
            }
        }

        /// <summary>
        /// The new preset is read by the next SetVisible call and does not change tweens already
        /// running.
        /// </summary>
        public void SetAnimatingInFromPreset(AnimatingPanelPresetAsset preset) {
            if (!isInitialized) { Init(); }            
            animateInFromPreset = preset;
        }

        public void SetAnimatingOutToPreset(AnimatingPanelPresetAsset preset) {
            if (!isInitialized) { Init(); }
            animateOutToPreset = preset;
        }


        #region Overridable Methods

        /// <summary>
        /// Hooks for subclasses. The Begin hooks run before any tween is built, and the End hooks
        /// run after the rest pose is restored and before the matching public event fires.
        /// </summary>
        protected virtual void OnMoveBegin() { }

        protected virtual void OnShowBegin() { }

        protected virtual void OnHideBegin() { }

        protected virtual void OnShowEnd() { }

        protected virtual void OnHideEnd() { }

        #endregion


        #region Animating Panel Transitions

        private void UpdateFade(bool isVisible, float time) {
            if (canvasGroup == null) { return; }

            isWaitingForFadeTween = true;

            // The ease comes from the in settings when showing and from the out settings when
            // hiding. The preset is used unless overrideFade is set or there is no preset.
            Ease easeType = Ease.OutQuad;
            if (isVisible) {
                if (animateInFromPreset != null && !animateInFromOverrides.overrideFade) {
                    easeType = animateInFromPreset.fadeEase;
                } else {
                    easeType = animateInFromOverrides.fadeEase;   
                }
            }
            else {
                if (animateOutToPreset != null && !animateOutToOverrides.overrideFade) {
                    easeType = animateOutToPreset.fadeEase;
                } else {
                    easeType = animateOutToOverrides.fadeEase;
                }
            }
            
            // When showing, the target is the captured rest alpha. For example, with a rest alpha
            // of 1 and an in fadeAlpha of 0, the group snaps to 0 and fades to 1.
            float targetAlpha = startingAlpha;

            if (!isVisible) {
                if (animateOutToPreset != null && !animateOutToOverrides.overrideFade) {
                    targetAlpha = animateOutToPreset.fadeAlpha;
                } else {
                    targetAlpha = animateOutToOverrides.fadeAlpha;
                }
            }

            if (isVisible) {
                if (animateInFromPreset != null && !animateInFromOverrides.overrideFade) {
                    canvasGroup.alpha = animateInFromPreset.fadeAlpha;
                } else {
                    canvasGroup.alpha = animateInFromOverrides.fadeAlpha;
                }
            } else {
                // Handle this for when we interrupt
                canvasGroup.alpha = startingAlpha;
            }

            // Raycasts are turned off for the whole animation. RevertToStartingValues restores the
            // captured setting at completion, and ReverseSetVisibleTweens restores it early when a
            // hide is reversed.
            canvasGroup.blocksRaycasts = false;
            var fadeTween = canvasGroup.DOFade(targetAlpha, time).SetEase(easeType);
            // OnRewind reports the opposite visibility so a smooth rewind ends the transition in
            // the state it started from.
            fadeTween.OnComplete(() => { isWaitingForFadeTween = false; OnShowHideTweenComplete(isVisible); });
            fadeTween.OnRewind(() => { isWaitingForFadeTween = false; OnShowHideTweenComplete(!isVisible); });
        }

        private void UpdateTranslation(bool isVisible, float time) {
            if (translationRoot == null) { return; }

            isWaitingForTranslationTween = true;

            Ease easeType = Ease.OutQuad;
            if (isVisible) {
                if (animateInFromPreset != null && !animateInFromOverrides.overrideTranslation) {
                    easeType = animateInFromPreset.translationEase;
                } else {
                    easeType = animateInFromOverrides.translationEase;
                }
            }
            else {
                if (animateOutToPreset != null && !animateOutToOverrides.overrideTranslation) {
                    easeType = animateOutToPreset.translationEase;
                } else {
                    easeType = animateOutToOverrides.translationEase;
                }
            }

            // A hide targets the rest local position plus an offset unless an anchor override is
            // set. With an anchor, the anchor's world position is stored in this variable and
            // flagged, so DOMove is used instead of DOLocalMove.
            Vector3 targetLocalPosition = startingLocalPosition;

            bool overrideWithAnchor = false;

            if (!isVisible) {
                if (animateOutToOverrides.overrideTranslation && animateOutToOverrides.anchoredPosition != null) {
                    targetLocalPosition = animateOutToOverrides.anchoredPosition.position;
                    overrideWithAnchor = true;
                } else if (animateOutToPreset != null && !animateOutToOverrides.overrideTranslation) {
                    targetLocalPosition = startingLocalPosition + animateOutToPreset.localOffset;
                } else {
                    targetLocalPosition = startingLocalPosition + animateOutToOverrides.localOffset;
                }
            }
            
            // A show starts from the rest local position plus the in offset, or from the anchor's
            // world position, and then tweens in local space back to rest. For example, rest
            // (0,0,0) with an offset of (0,-200,0) snaps to (0,-200,0) and moves up to (0,0,0).
            if (isVisible) {
                if (animateInFromOverrides.overrideTranslation && animateInFromOverrides.anchoredPosition != null) {
                    translationRoot.position = animateInFromOverrides.anchoredPosition.position;
                } else if (animateInFromPreset != null && !animateInFromOverrides.overrideTranslation) {
                    translationRoot.localPosition = startingLocalPosition + animateInFromPreset.localOffset;
                } else {
                    translationRoot.localPosition = startingLocalPosition + animateInFromOverrides.localOffset;
                }
            }
            else {
                // Handle this for when we interrupt
                translationRoot.position = startingPosition;
            }

            // Only the hide branch sets overrideWithAnchor, so a show always ends with DOLocalMove
            // toward the rest local position.
            if (!overrideWithAnchor) {
                var tween = translationRoot.DOLocalMove(targetLocalPosition, time).SetEase(easeType);
                tween.OnComplete(() => { isWaitingForTranslationTween = false; OnShowHideTweenComplete(isVisible); });
                tween.OnRewind(() => { isWaitingForTranslationTween = false; OnShowHideTweenComplete(!isVisible); });
            } else {
                var tween = translationRoot.DOMove(targetLocalPosition, time).SetEase(easeType);
                tween.OnComplete(() => { isWaitingForTranslationTween = false; OnShowHideTweenComplete(isVisible); });
                tween.OnRewind(() => { isWaitingForTranslationTween = false; OnShowHideTweenComplete(!isVisible); });
            }
        }

        private void UpdateScale(bool isVisible, float time) {
            if (scaleRoot == null) { return; }          

            isWaitingForScaleTween = true;

            Ease easeType = Ease.OutQuad;
            if (isVisible) {
                if (animateInFromPreset != null && !animateInFromOverrides.overrideScale) {
                    easeType = animateInFromPreset.scaleEase;
                } else {
                    easeType = animateInFromOverrides.scaleEase;
                }
            }
            else {
                if (animateOutToPreset != null && !animateOutToOverrides.overrideScale) {
                    easeType = animateOutToPreset.scaleEase;
                } else {
                    easeType = animateOutToOverrides.scaleEase;
                }
            }
            
            // Scale uses absolute values, not offsets. A show snaps to the in localScale and grows
            // or shrinks back to the rest scale, and a hide tweens from the rest scale to the out
            // localScale.
            Vector3 targetScale = startingScale;

            if (!isVisible) {
                if (animateOutToPreset != null && !animateOutToOverrides.overrideScale) {
                    targetScale = animateOutToPreset.localScale;
                } else {
                    targetScale = animateOutToOverrides.localScale;
                }
            }
            
            if (isVisible) {
                if (animateInFromPreset != null && !animateInFromOverrides.overrideScale) {
                    scaleRoot.localScale = animateInFromPreset.localScale;
                } else {
                    scaleRoot.localScale = animateInFromOverrides.localScale;
                }
            } else {
                // Handle this for when we interrupt
                scaleRoot.localScale = startingScale;
            }

            var tween = scaleRoot.DOScale(targetScale, time).SetEase(easeType);
            tween.OnComplete(() => { isWaitingForScaleTween = false; OnShowHideTweenComplete(isVisible); });
            tween.OnRewind(() => { isWaitingForScaleTween = false; OnShowHideTweenComplete(!isVisible); });
        }

        private void UpdateRotation(bool isVisible, float time) {
            if (rotationRoot == null) { return; }

            isWaitingForRotationTween = true;

            Ease easeType = Ease.OutQuad;
            if (isVisible) {
                if (animateInFromPreset != null && !animateInFromOverrides.overrideRotation) {
                    easeType = animateInFromPreset.rotationEase;
                } else {
                    easeType = animateInFromOverrides.rotationEase;
                }
            }
            else {
                if (animateOutToPreset != null && !animateOutToOverrides.overrideRotation) {
                    easeType = animateOutToPreset.rotationEase;
                } else {
                    easeType = animateOutToOverrides.rotationEase;
                }
            }
            
            // The rotation values are Euler angles. RotateMode.FastBeyond360 makes DOTween turn
            // through the full angle difference, including more than 360 degrees, instead of
            // taking the shortest path.
            Vector3 targetRotation = startingLocalRotation;

            if (!isVisible) {
                if (animateOutToPreset != null && !animateOutToOverrides.overrideRotation) {
                    targetRotation = animateOutToPreset.localRotation;
                } else {
                    targetRotation = animateOutToOverrides.localRotation;
                }
            }
            
            if (isVisible) {
                if (animateInFromPreset != null && !animateInFromOverrides.overrideRotation) {
                    rotationRoot.localRotation = Quaternion.Euler(animateInFromPreset.localRotation);
                } else {
                    rotationRoot.localRotation = Quaternion.Euler(animateInFromOverrides.localRotation);
                }
            } else {
                // Handle this for when we interrupt
                rotationRoot.localRotation = Quaternion.Euler(startingLocalRotation);
            }

            var tween = rotationRoot.DOLocalRotate(targetRotation, time, RotateMode.FastBeyond360).SetEase(easeType);
            tween.OnComplete(() => { isWaitingForRotationTween = false; OnShowHideTweenComplete(isVisible); });
            tween.OnRewind(() => { isWaitingForRotationTween = false; OnShowHideTweenComplete(!isVisible); });
        }

        /// <summary>
        /// Only assigned parts are read, so the fields of unassigned parts keep their defaults or
        /// older values. The rotation is read as Euler angles from the root's world rotation.
        /// </summary>
        private void CaptureAllStartingValues() {
            if (canvasGroup != null) {
                startingAlpha = canvasGroup.alpha;
                startingBlocksRaycastState = canvasGroup.blocksRaycasts;
            }
            if (scaleRoot != null) {
                startingScale = scaleRoot.localScale;
            }
            if (translationRoot != null) {
                startingLocalPosition = translationRoot.localPosition;
                startingPosition = translationRoot.position;
            }
            if (rotationRoot != null) {
                startingLocalRotation = rotationRoot.rotation.eulerAngles;
            }
        }

        /// <summary>
        /// Runs at the end of every transition, so a hidden panel is deactivated with its rest pose
        /// restored, not left at its "to" values. Translation is restored in local space only.
        /// </summary>
        private void RevertToStartingValues() {
            if (canvasGroup != null) {
                canvasGroup.alpha = startingAlpha;
                canvasGroup.blocksRaycasts = startingBlocksRaycastState;
            }
            if (scaleRoot != null) {
                scaleRoot.localScale = startingScale;
            }
            if (translationRoot != null) {
                translationRoot.localPosition = startingLocalPosition;
            }
            if (rotationRoot != null) {
                rotationRoot.rotation = Quaternion.Euler(startingLocalRotation);
            }
        }        

        /// <summary>
        /// DOKill removes the tweens targeting these objects without running their callbacks. The
        /// flags are reset here so that the completion check that follows is not blocked.
        /// </summary>
        private void ClearAllSetVisibleTweens() {
            if (canvasGroup != null) { canvasGroup.DOKill(); }
            if (translationRoot != null) { translationRoot.DOKill(); }
            if (scaleRoot != null) { scaleRoot.DOKill(); }
            if (rotationRoot != null) { rotationRoot.DOKill(); }

            isWaitingForFadeTween = false;
            isWaitingForTranslationTween = false;
            isWaitingForScaleTween = false;
            isWaitingForRotationTween = false;
        }

        #region Reverse Transition Logic

        /// <summary>
        /// ReverseActiveTransition rewinds the running tweens back to where they started.
        /// JumpToTargetTransition makes the reverse check return false, so the tweens are killed
        /// and rebuilt toward the new target.
        /// </summary>
        public enum TransitionInterruptMode { ReverseActiveTransition, JumpToTargetTransition }

        /// <summary>
        /// Determines if the given preset and/or overrides will reverse a transition if appropriate.
        /// This only returns true if the AnimatingPanel state is actively re-interrupting and
        /// the properly determined configuration supports reversing the animation.
        /// </summary>
        /// <returns>True if this action will result in reversing behaviors.</returns>
        private bool IsCurrentStateAReverseInterruptSituation() {
            // An interrupted show is governed by the animate-in settings, and an interrupted hide
            // by the animate-out settings, using the same preset-or-override rule as the other
            // options.
            if (State == PanelState.InterruptingAnimateIn) {
                if (animateInFromPreset != null && !animateInFromOverrides.overrideInterruptMode) {
                    if (animateInFromPreset.transitionInterruptMode == TransitionInterruptMode.ReverseActiveTransition) {
                        return true;
                    }
                } else {
                    if (animateInFromOverrides.transitionInterruptMode == TransitionInterruptMode.ReverseActiveTransition) {
                        return true;
                    }
                }
            } else if (State == PanelState.InterruptingAnimateOut) {
                if (animateOutToPreset != null && !animateOutToOverrides.overrideInterruptMode) {
                    if (animateOutToPreset.transitionInterruptMode == TransitionInterruptMode.ReverseActiveTransition) {
                        return true;
                    }
                } else {
                    if (animateOutToOverrides.transitionInterruptMode == TransitionInterruptMode.ReverseActiveTransition) {
                        return true;
                    }
                }
            }
            // Either we are not in an interrupting state or the configuration specifies
            // that a reverse transition should not take place when interrupted.
            return false;
        }

        /// <summary>
        /// DOSmoothRewind plays each part's running tween backward to its start. The waiting flags
        /// stay set from when those tweens were built, and each rewind callback clears its own
        /// flag.
        /// </summary>
        private void ReverseSetVisibleTweens() {
            if (canvasGroup != null) { canvasGroup.DOSmoothRewind(); }
            if (translationRoot != null) { translationRoot.DOSmoothRewind(); }
            if (scaleRoot != null) { scaleRoot.DOSmoothRewind(); }
            if (rotationRoot != null) { rotationRoot.DOSmoothRewind(); }

            // A reversed hide is heading back to shown, so raycast blocking is restored now, not
            // at completion.
            if (canvasGroup != null && State == PanelState.InterruptingAnimateOut) {
                canvasGroup.blocksRaycasts = startingBlocksRaycastState;
            }
        }

        #endregion

        /// <summary>
        /// Every tween callback and each instant path comes through here. The first callers return
        /// early while any part is still pending, and only the last one applies the final state.
        /// </summary>
        private void OnShowHideTweenComplete(bool isVisible) {
            // is any of the tweens still in progress, don't complete
            if (isWaitingForFadeTween) { return; }
            if (isWaitingForTranslationTween) { return; }
            if (isWaitingForScaleTween) { return; }
            if (isWaitingForRotationTween) { return; }

            // revert to initial state
            RevertToStartingValues();
            // disable panel if not animating in (for better performance)
            myGameObject.SetActive(isVisible);

            State = isVisible ? PanelState.Visible : PanelState.Invisible;

            // The subclass hook runs before the public event, so subscribers see any state the
            // hook sets up.
            if (isVisible) {
                OnShowEnd();
                OnShowAnimationComplete();
            }
            else {
                OnHideEnd();
                OnHideAnimationComplete();
            }
        }

        private void OnSetPositionTweenComplete() {
            OnSetPositionComplete();
        }
        #endregion
    }

	/// <summary>
	/// Inline settings that stand in for the preset field by field. Each override flag selects
	/// these values over the preset's, and when no preset is assigned these values are used
	/// whatever the flags say.
	/// </summary>
	[Serializable]
	public class AnimatingPanelOverride
	{
		/// <summary>
		/// The time override is also used when no preset is set, for example by the one-argument
		/// SetVisible and the Default time properties.
		/// </summary>
		public bool overrideTime;
		public float animationTime;
        [Space(10)]
        public bool overrideInterruptMode;
        public AnimatingPanel.TransitionInterruptMode transitionInterruptMode;

		[Space(10)]
		public bool overrideFade;
		public float fadeAlpha;
        
		[Space(10)]
		public bool overrideTranslation;
		[Tooltip("An anchor will be used instead of the local offset if specified.")]
		public Transform anchoredPosition;
		public Vector3 localOffset;

		[Space(10)]
		public bool overrideScale;

		[Space(10)]
		public bool overrideRotation;
        public Vector3 localRotation;

        /// <summary>
        /// These defaults apply when the override is created: OutQuad eases and a unit scale, so an
        /// override whose scale is not edited tweens to and from scale 1.
        /// </summary>
        public Ease fadeEase = Ease.OutQuad;
        public Ease translationEase = Ease.OutQuad;
        public Vector3 localScale = Vector3.one;
        public Ease scaleEase = Ease.OutQuad;
        public Ease rotationEase = Ease.OutQuad;
	}
}
