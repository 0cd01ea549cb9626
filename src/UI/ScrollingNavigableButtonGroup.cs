/*
 * Extends a navigable button group so its ScrollRect follows the highlight. When navigation
 * highlights a button whose rect lies partly outside the viewport, the content gets a target
 * position that brings it inside, plus an optional pixel buffer, and Update eases toward that
 * target each frame with SmoothDamp. Optional scroll buttons nudge the content by a fixed step
 * when selected. LateUpdate shows an arrow indicator for each side whose outermost highlightable
 * button is partly hidden. Following and easing stop while the keyboard-and-mouse input scheme is
 * active. The outermost buttons are recomputed on enable, on list refresh and before each followed
 * highlight change.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using Peltetix.SRRW.UI;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A NavigableButtonGroup that can scroll when navigated.
    /// Currently assumes the content will not move diagonally (horizontally then vertically, or vice versa).
    /// </summary>
    public class ScrollingNavigableButtonGroup : NavigableButtonGroup
    {
        [Header("Scroll Rect")]
        public ScrollRect scrollRect;
        /// <summary>
        /// Extra distance added to the target position in the direction of travel when a scroll is
        /// needed. Negative components are reset to zero whenever a target is computed.
        /// </summary>
        public Vector2 pixelItemBuffer = new Vector2();

        [Header("Scroll Buttons")]
        public NavigableButton leftScrollButton;
        public NavigableButton rightScrollButton;
        public NavigableButton upScrollButton;
        public NavigableButton downScrollButton;

        [Header("Scroll Indicators")]
        public AnimatingPanel leftScrollIndicator;
        public AnimatingPanel rightScrollIndicator;
        public AnimatingPanel upScrollIndicator;
        public AnimatingPanel downScrollIndicator;

        /// <summary>
        /// How long it takes to smooth damp to the target position.
        /// </summary>
        public float autoScrollSmoothTime = 0.1f;
        /// <summary>
        /// Whether to reset the scroll position when enabled.
        /// </summary>
        public bool resetPositionOnEnable = true;
        /// <summary>
        /// The default scroll position.
        /// </summary>
        public Vector2 resetPosition = new Vector2(0.0f, 1.0f);
        /// <summary>
        /// How much the content should move when a scroll button is highlighted.
        /// </summary>
        public Vector2 buttonScrollMoveAmount = new Vector2(50, 50);

        [Header("Debug")]
        [InspectorButton("RefreshButtonList")]
        [SerializeField]
        private bool refreshButtons;

        private RectTransform viewport;
        private RectTransform content;

        /// <summary>
        /// Highlightable buttons at the extremes of world position, recomputed by
        /// UpdateButtonLimits. They are null when the group has nothing highlightable, which keeps
        /// every indicator hidden.
        /// </summary>
        private NavigableButton topMostButton;
        private NavigableButton bottomMostButton;
        private NavigableButton leftMostButton;
        private NavigableButton rightMostButton;

        /// <summary>
        /// Reused corner buffers for GetWorldCorners, which fills them in the order bottom-left,
        /// top-left, top-right, bottom-right; the viewport checks rely on that order.
        /// </summary>
        private Vector3[] viewportWorldCorners = new Vector3[4];
        private Vector3[] contentWorldCorners = new Vector3[4];
        private Vector3[] testRectWorldCorners = new Vector3[4];

        /// <summary>
        /// The localPosition that Update eases content toward; it matters only while
        /// isTargetPositionInitialized is true. currentVel holds the velocity that SmoothDamp
        /// carries from frame to frame.
        /// </summary>
        private Vector3 contentTargetPosition = new Vector3();
        private Vector3 currentVel = new Vector3();

        /// <summary>
        /// True while the keyboard-and-mouse scheme is active. Then highlight changes don't
        /// retarget and Update doesn't ease the content.
        /// </summary>
        private bool disableAutoFunctions;
        /// <summary>
        /// False until a highlight first needs scrolling, and cleared again on enable and by
        /// ResetScrollPosition, so Update doesn't pull freshly reset content toward a stale target.
        /// </summary>
        private bool isTargetPositionInitialized;

        protected override void Init()
        {
            base.Init();

            // viewport is what the containment checks measure against; content is what every
            // scroll moves.
            viewport = scrollRect.viewport;
            content = scrollRect.content;

            // Each scroll button is optional, and unassigned ones are simply not subscribed.
            if (leftScrollButton != null)
            {
                leftScrollButton.OnSelected += LeftScrollButton_OnSelected;
            }
            if(rightScrollButton != null)
            {
                rightScrollButton.OnSelected += RightScrollButton_OnSelected;
            }
            if(downScrollButton != null)
            {
                downScrollButton.OnSelected += DownScrollButton_OnSelected;
            }
            if(upScrollButton != null)
            {
                upScrollButton.OnSelected += UpScrollButton_OnSelected;
            }

            // Highlight changes drive the automatic scrolling through
            // OnGroupHighlightedButtonChanged.
            OnHighlightedButtonChanged += OnGroupHighlightedButtonChanged;
        }

        private void OnEnable()
        {
            if(resetPositionOnEnable)
            {
                // By default resetPosition is (0, 1), which in ScrollRect's normalized terms is
                // the left and top edge.
                scrollRect.normalizedPosition = resetPosition;
            }

            // Clearing the target here keeps Update from easing the content back to where it was
            // before the group was disabled.
            isTargetPositionInitialized = false;

            UpdateButtonLimits();
        }

        void Update()
        {
            if(!isInitialized)
            {
                // Init also runs lazily from the first Update if nothing else has initialised the
                // group.
                Init();
            }

            if(!disableAutoFunctions && isTargetPositionInitialized)
            {
                // Moves toward the target over roughly autoScrollSmoothTime seconds. Once a target
                // exists it is applied every frame, including after arrival, until something
                // clears it.
                this.content.localPosition = Vector3.SmoothDamp(this.content.localPosition, contentTargetPosition, ref currentVel, autoScrollSmoothTime);
            }
        }

        private void LateUpdate()
        {
            // Runs after the Update easing has moved the content, so the indicators reflect this
            // frame's position.
            UpdateScrollIndicators();
        }

        public override void RefreshButtonList()
        {
            base.RefreshButtonList();
            // The extremes depend on the button list, so they are recomputed whenever the list is
            // rebuilt.
            UpdateButtonLimits();
        }

        /// <summary>
        /// Snaps the scroll rect back to its starting position.
        /// If something went wrong with our math, this can set us back in the right direction.
        /// </summary>
        public void ResetScrollPosition()
        {
            this.scrollRect.normalizedPosition = resetPosition;
            // Clearing the target stops the easing in Update from undoing the snap.
            isTargetPositionInitialized = false;
            UpdateButtonLimits();
            UpdateScrollIndicators();
        }

        protected override void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
        {
            // Any other scheme re-enables automatic following and easing.
            disableAutoFunctions = inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse;
        }

        private void UpScrollButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected)
            {
                // An immediate, unsmoothed step: moving the content down by the y amount brings
                // items above into view. With the default of 50, one selection shifts it 50 units.
                this.content.localPosition += new Vector3(0.0f, -buttonScrollMoveAmount.y);
            }
        }

        private void DownScrollButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if(isSelected)
            {
                this.content.localPosition += new Vector3(0.0f, buttonScrollMoveAmount.y);
            }
        }

        private void RightScrollButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected)
            {
                // Moving the content left by the x amount brings items to the right into view; the
                // left button does the opposite.
                this.content.localPosition += new Vector3(-buttonScrollMoveAmount.x, 0.0f);
            }
        }

        private void LeftScrollButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected)
            {
                this.content.localPosition += new Vector3(buttonScrollMoveAmount.x, 0.0f);
            }
        }

        private void OnGroupHighlightedButtonChanged(NavigableButtonGroup group, 
            NavigableButton previousHighlight, NavigableButton currentHighlight)
        {
            // Automatic scrolling is skipped when navigation is off, under keyboard and mouse, or
            // when the highlight was cleared.
            if (!this.IsNavigationEnabled)
            {
                return;
            }

            if (disableAutoFunctions)
            {
                return;
            }

            if (currentHighlight == null)
            {
                return;
            }

            // Limits are refreshed before retargeting, since which buttons are highlightable may
            // have changed since the last refresh.
            UpdateButtonLimits();

            SetContentTargetPosition(currentHighlight.RectTransform);
        }

        private void SetContentTargetPosition(RectTransform currentHighlight)
        {
            Vector2 contentAdjustmentAmount = Vector2.zero;

            // A rect already fully inside the viewport leaves the current target untouched.
            // Otherwise the world-space adjustment is converted with the content's
            // InverseTransformVector and added to the content's current position, not to the
            // previous target.
            if (!IsContainedInViewport(currentHighlight, out contentAdjustmentAmount))
            {
                Vector3 delta = this.content.InverseTransformVector(contentAdjustmentAmount);

                this.contentTargetPosition = this.content.localPosition + delta;

                if(!isTargetPositionInitialized)
                {
                    isTargetPositionInitialized = true;
                }

                // The clamp writes back to the serialized field itself, so a negative value
                // entered in the inspector is corrected the first time a scroll is needed.
                if(this.pixelItemBuffer.x < 0.0f)
                {
                    this.pixelItemBuffer.x = 0.0f;
                }

                if(this.pixelItemBuffer.y < 0.0f)
                {
                    this.pixelItemBuffer.y = 0.0f;
                }

                //This extends it a bit past the edge while scrolling to even out the scroll bars
                float xBuffer = contentAdjustmentAmount.x < 0 ? -this.pixelItemBuffer.x :
                    contentAdjustmentAmount.x > 0 ? this.pixelItemBuffer.x : 0.0f;

                // Worked example: an adjustment of (0, -30) with a buffer of (8, 12) gives an
                // xBuffer of 0 and a yBuffer of -12, so the target lands 12 local units beyond the
                // exact fit, in the same direction. An axis with zero adjustment gets no buffer.
                float yBuffer = contentAdjustmentAmount.y < 0 ? -this.pixelItemBuffer.y :
                    contentAdjustmentAmount.y > 0 ? this.pixelItemBuffer.y : 0.0f;

                this.contentTargetPosition += new Vector3(xBuffer, yBuffer);
            }
        }

        /// <summary>
        /// Checks each corner of the rect while abusing the world corner winding order.
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="contentAdjustmentAmount"></param>
        /// <returns></returns>
        private bool IsContainedInViewport(RectTransform rect, out Vector2 contentAdjustmentAmount)
        {
            viewport.GetWorldCorners(viewportWorldCorners);
            rect.GetWorldCorners(testRectWorldCorners);

            // Corners 0 and 3 (bottom-left, bottom-right) are compared with the viewport's left
            // and right edges, and corners 0 and 1 (bottom-left, top-left) with its bottom and top
            // edges. Each adjustment is the world distance that brings that corner back inside: a
            // corner 20 left of the viewport gives +20, and one 15 above the top gives -15.
            // Returns true only when no corner needed a shift.
            contentAdjustmentAmount = Vector2.zero;

            for (int i = 0; i < 4; i++)
            {
                //Check the X
                if(i == 0 || i == 3)
                {
                    if(testRectWorldCorners[i].x < viewportWorldCorners[0].x)
                    {
                        float adjustment = viewportWorldCorners[0].x - testRectWorldCorners[i].x;
                        if (contentAdjustmentAmount.x == 0.0f || Mathf.Abs(adjustment) > contentAdjustmentAmount.x)
                        {
                            contentAdjustmentAmount.x = adjustment;
                        }
                    }
                    else if (testRectWorldCorners[i].x > viewportWorldCorners[3].x)
                    {
                        float adjustment = viewportWorldCorners[3].x - testRectWorldCorners[i].x;
                        if (contentAdjustmentAmount.x == 0.0f || Mathf.Abs(adjustment) > contentAdjustmentAmount.x)
                        {
                            contentAdjustmentAmount.x = adjustment;
                        }
                    }
                }

                //Check the Y
                if (i == 0 || i == 1)
                {
                    if (testRectWorldCorners[i].y < viewportWorldCorners[0].y)
                    {
                        float adjustment = viewportWorldCorners[0].y - testRectWorldCorners[i].y;
                        if(contentAdjustmentAmount.y == 0.0f || Mathf.Abs(adjustment) > contentAdjustmentAmount.y)
                        {
                            contentAdjustmentAmount.y = adjustment;
                        }
                    }
                    else if (testRectWorldCorners[i].y > viewportWorldCorners[1].y)
                    {
                        float adjustment = viewportWorldCorners[1].y - testRectWorldCorners[i].y;
                        if (contentAdjustmentAmount.y == 0.0f || Mathf.Abs(adjustment) > contentAdjustmentAmount.y)
                        {
                            contentAdjustmentAmount.y = adjustment;
                        }
                    }
                }
            }

            return contentAdjustmentAmount == Vector2.zero;
        }

        /// <summary>
        /// Checks each corner of the rect while abusing the world corner winding order.
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        private bool IsPartiallyOutsideOfViewport(RectTransform rect)
        {
            // A null rect, such as a missing extreme button, counts as not outside, so its
            // indicator stays hidden.
            if(rect == null)
            {
                return false;
            }

            viewport.GetWorldCorners(viewportWorldCorners);
            rect.GetWorldCorners(testRectWorldCorners);

            // Uses the same corner-to-edge pairing as IsContainedInViewport, but returns at the
            // first corner found past any edge.
            for (int i = 0; i < 4; i++)
            {
                // Check the X
                if (i == 0 || i == 3)
                {
                    if (testRectWorldCorners[i].x < viewportWorldCorners[0].x)
                    {
                        return true;
                    }
                    else if (testRectWorldCorners[i].x > viewportWorldCorners[3].x)
                    {
                        return true;
                    }
                }

                // Check the Y
                if (i == 0 || i == 1)
                {
                    if (testRectWorldCorners[i].y < viewportWorldCorners[0].y)
                    {
                        return true;
                    }
                    else if (testRectWorldCorners[i].y > viewportWorldCorners[1].y)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void UpdateButtonLimits()
        {
            // All four are cleared first, so an empty list, or one with nothing highlightable,
            // leaves them null.
            this.topMostButton = this.bottomMostButton = this.leftMostButton = this.rightMostButton = null;

            for (int i = 0, count = buttons.Count; i < count; ++i)
            {
                // Only highlightable buttons count, compared by world position with larger y
                // meaning higher. The comparisons are strict, so on a tie the earlier button in
                // the list is kept.
                if (buttons[i].IsHighlightable)
                {
                    if(this.topMostButton == null || this.topMostButton.Transform.position.y < buttons[i].Transform.position.y)
                    {
                        this.topMostButton = buttons[i];
                    }

                    if (this.bottomMostButton == null || this.bottomMostButton.Transform.position.y > buttons[i].Transform.position.y)
                    {
                        this.bottomMostButton = buttons[i];
                    }

                    if (this.leftMostButton == null || this.leftMostButton.Transform.position.x > buttons[i].Transform.position.x)
                    {
                        this.leftMostButton = buttons[i];
                    }

                    if (this.rightMostButton == null || this.rightMostButton.Transform.position.x < buttons[i].Transform.position.x)
                    {
                        this.rightMostButton = buttons[i];
                    }
                }
            }
        }

        private void UpdateScrollIndicators()
        {
            // An indicator shows when its side's extreme button is not the highlighted one, lies
            // at least partly outside the viewport, and the group has something highlightable. For
            // example, with the top button highlighted and the bottom one half below the viewport,
            // only the down indicator shows. The null-conditional calls skip unassigned
            // indicators.
            bool hasHighlightableButton = this.HasHighlightableButton();

            this.leftScrollIndicator?.SetVisible(this.HighlightedButton != this.leftMostButton &&
                IsPartiallyOutsideOfViewport(this.leftMostButton?.RectTransform) && hasHighlightableButton);

            this.rightScrollIndicator?.SetVisible(this.HighlightedButton != this.rightMostButton &&
                IsPartiallyOutsideOfViewport(this.rightMostButton?.RectTransform) && hasHighlightableButton);

            this.upScrollIndicator?.SetVisible(this.HighlightedButton != this.topMostButton &&
                IsPartiallyOutsideOfViewport(this.topMostButton?.RectTransform) && hasHighlightableButton);

            this.downScrollIndicator?.SetVisible(this.HighlightedButton != this.bottomMostButton &&
                IsPartiallyOutsideOfViewport(this.bottomMostButton?.RectTransform) && hasHighlightableButton);
        }
    }
}
