/*
 * Collects the NavigableButton components under a GameObject into a group and tracks which one is
 * highlighted and which are selected, for directional, index-based and next/previous navigation.
 * Buttons report highlight and selection changes through their OnHighlighted and OnSelected
 * events. The group's handlers keep HighlightedButton and the ordered selectedButtons list in
 * step, enforce the selection limit and re-raise group-level events. Most public members call Init
 * lazily, but the button list, bounds and default button are filled only by RefreshButtonList,
 * which Awake runs. NavigateTowards picks a target by scoring buttons inside a cone around the
 * input direction on both alignment and relative distance, with optional wrap-around to the
 * farthest button behind.
 */
using System.Collections;
using System.Collections.Generic;
using static Peltetix.SRRW.UI.ControllerSupport;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI {
    /// <summary>
    /// Buttons anywhere beneath this GameObject are gathered, including inactive ones, unless a
    /// button sets its own excludeFromGroups flag.
    /// </summary>
    public class NavigableButtonGroup : MonoBehaviour {

        public bool isDefaultGroup;
        /// <summary>
        /// When set, IsNavigableViaCollection reports false whatever the other conditions are.
        /// </summary>
        public bool excludeFromGroups;

        /// <summary>
        /// Chooses the origin point that NavigateTowards measures from. RadialCenter also changes
        /// behaviour: a zero direction clears the highlight, and the highlighted button stays a
        /// candidate.
        /// </summary>
        [Space(8)] public NavigateFrom navigateFrom = NavigateFrom.ButtonEdges;
        /// <summary>
        /// Full cone angle in degrees, split evenly on both sides of the input direction. At 90 the
        /// half-angle is 45° and the cosine bound is about 0.707. The 179 cap keeps the half-angle
        /// below 90°, so the bound stays positive and the forward cone and the backward wrap-around
        /// cone can never overlap.
        /// </summary>
        [RangeAttribute(0,179)]
        [SerializeField]
        private float coneOfTolerance = 90;
        /// <summary>
        /// Weight of alignment in the score. A candidate adds its dot product with the direction
        /// times this value, so a perfectly aligned button adds the full bias.
        /// </summary>
        [RangeAttribute(0,1)]
        [SerializeField]
        private float directionBias = 0.5f;
        /// <summary>
        /// Weight of closeness in the score. The nearest candidate adds the full bias, and others
        /// add (nearestSqr / theirSqr) times it.
        /// </summary>
        [RangeAttribute(0,1)]
        [SerializeField]
        private float distanceBias = 0.5f;

        /// <summary>
        /// Origin for RadialCenter navigation; when null, the group's own Transform position is
        /// used.
        /// </summary>
        [Space(8)]
        [SerializeField]
        private Transform radialCenterTransform;

        /// <summary>
        /// Decides what happens when a new button is selected while the selection count already
        /// equals maxSimultaneousSelections.
        /// </summary>
        [SerializeField]
        private MultipleSelectionMode maxSelectionsBehaviour = MultipleSelectionMode.NewestSelectionReplacesOldest;
        [Space(8)]
        [SerializeField]
        private int maxSimultaneousSelections = 1;

        [Space(8)]
        [SerializeField]
        private GameObject highlightObject;

        /// <summary>
        /// Rebuilt by RefreshButtonList in GetComponentsInChildren order. Every index-based, jump
        /// and next/previous method relies on this order.
        /// </summary>
        protected List<NavigableButton> buttons = new List<NavigableButton>();
        /// <summary>
        /// When no button lies in the cone, NavigateTowards may instead highlight the farthest
        /// button in the opposite cone.
        /// </summary>
        [Space(8)] public bool allowLooping = false;
        /// <summary>
        /// With looping on, a wrap-around is allowed only if the previous NavigateTowards call had
        /// a zero direction (input released) in a non-radial mode.
        /// </summary>
        public bool forceStopBeforeLooping = false;
        [Space(8)] public bool isCycleTarget;
        public int cycleOrder;

        /// <summary>
        /// After any child reports being selected, the whole group deselects, so selection acts as
        /// a momentary press. Tabbed groups ignore this because DeselectAllButtons returns early
        /// for them.
        /// </summary>
        [Space(8)] public bool autoDeselectButtons;

        [Space(8)]
        public bool isTabbedGroup;
        /// <summary>
        /// Selections in the order they were made, oldest first. Index 0 is FirstSelectedButton and
        /// is the one replaced at the limit. Only OnChildButtonSelected adds to or removes from
        /// this list.
        /// </summary>
        protected List<NavigableButton> selectedButtons = new List<NavigableButton>();

        private bool isNavigableViaCollection = true;

        /// <summary>
        /// Read-only view over the live list, so it reflects later refreshes without exposing Add
        /// or Remove.
        /// </summary>
        public IList<NavigableButton> Buttons { get { return buttons.AsReadOnly(); } }

        public NavigableButton DefaultButton { get { return defaultButton; } }
        private NavigableButton defaultButton;

        private NavigableButton highlightedButton;

        protected bool isWaitingForStopBeforeLooping;
        protected bool isInitialized;
        private Transform myTransform;
        private RectTransform myRectTransform;

        /// <summary>
        /// The oldest current selection, or null when nothing is selected.
        /// </summary>
        public NavigableButton FirstSelectedButton { get { return selectedButtons.Count > 0 ? selectedButtons[0] : null; } }
        public IList<NavigableButton> SelectedButtons { get { return selectedButtons.AsReadOnly(); } }

        public bool IsEnabled { get { return gameObject.activeInHierarchy; } }
        public float DirectionBias { get { return directionBias; } }
        public float DistanceBias { get { return distanceBias; } }

        /// <summary>
        /// Init sets this to true. When false, the NavigateTo overloads, NavigateToDefaultButton,
        /// JumpNavigate, NavigateTowards, SelectDefaultButton and CanNavigateToButton return false.
        /// </summary>
        public bool IsNavigationEnabled { get; set; }
        public bool IsNavigableViaCollection
        {
            // True only when the stored flag and IsNavigationEnabled are set, the GameObject is
            // active in the hierarchy, and the group is not excluded.
            get { return isNavigableViaCollection && IsNavigationEnabled && IsEnabled && !excludeFromGroups; }
            set { isNavigableViaCollection = value; }
        }
        /// <summary>
        /// Recomputed from the visible buttons on every read.
        /// </summary>
        public Bounds Bounds { get { CalculateBounds(); return bounds; } }

        /// <summary>
        /// Only Init and OnChildButtonHighlighted assign this. Highlight requests go to the
        /// buttons, and this value follows when they report back.
        /// </summary>
        public NavigableButton HighlightedButton {
            get { return highlightedButton; }
            private set { 
                // The setter also refreshes the group highlight object, so every change keeps it
                // in sync.
                highlightedButton = value; 
                UpdateGroupHighlight(); 
            }
        }

        public float ConeOfTolerance {
            get { return coneOfTolerance; }
            set { 
                coneOfTolerance = value; 
                // Out-of-range values, including those typed into the inspector and passed through
                // Init, are clamped to 0..179.
                coneOfTolerance = Mathf.Clamp(coneOfTolerance, 0, 179);
            }
        }

        public Transform Transform { 
            get {
                // Lazy Init lets callers use this before Awake has run.
                if (!isInitialized) {
                    Init();
                }
                return myTransform;
            } 
        }

        public RectTransform RectTransform { 
            get {
                if (!isInitialized) {
                    Init();
                }
                return myRectTransform;
            } 
        }

        /// <summary>
        /// Each event starts with an empty handler, so it can be invoked without a null check when
        /// nobody has subscribed.
        /// </summary>
        public event System.Action<NavigableButtonGroup, NavigableButton, NavigableButton> OnHighlightedButtonChanged = delegate (NavigableButtonGroup a, NavigableButton b, NavigableButton c) { };
        public event System.Action<NavigableButtonGroup, NavigableButton, NavigableButton> OnFirstSelectedButtonChanged = delegate (NavigableButtonGroup a, NavigableButton b, NavigableButton c) { };
        /// <summary>
        /// Arguments are the group, the button, whether it was added (true) or removed, the new
        /// selection count, and whether that count has reached the limit.
        /// </summary>
        public event System.Action<NavigableButtonGroup, NavigableButton, bool, int, bool> OnSelectedButtonsChanged = delegate (NavigableButtonGroup a, NavigableButton b, bool c, int d, bool e) { };
        public event System.Action<NavigableButtonGroup, NavigableButton> OnSelectionRejectedBecauseMaxSelectionsReached = delegate (NavigableButtonGroup a, NavigableButton b) { };
        /// <summary>
        /// Raised for every selection or deselection a member button reports, before any limit
        /// checks. It therefore also fires for selections that are then rejected.
        /// </summary>
        public event System.Action<NavigableButtonGroup, NavigableButton, bool> OnButtonSelected = delegate (NavigableButtonGroup a, NavigableButton b, bool c) { };

        private void Awake() {
            if (!isInitialized) {
                Init();
            }
            // Awake fills the button list, bounds and default button; Init alone does not.
            RefreshButtonList();
        }

        private void OnEnable() {
            // Unity runs Awake before OnEnable, so the button list is already filled when a tabbed
            // group picks its default selection here.
            if (isTabbedGroup && FirstSelectedButton == null) {
                SelectDefaultButton();
            }
        }

        /// <summary>
        /// Sets up cached components and flags but not the button list. Calls from the many lazy
        /// guards are cheap because isInitialized is set at the end.
        /// </summary>
        protected virtual void Init() {
            myTransform = gameObject.GetComponent<Transform>();
            myRectTransform = gameObject.GetComponent<RectTransform>();

            // Routes the serialized value through the clamping setter.
            ConeOfTolerance = coneOfTolerance;

            HighlightedButton = null;

            UpdateGroupHighlight();

            IsNavigationEnabled = true;

            if (isTabbedGroup) {
                // A tabbed group is single-choice regardless of the inspector settings.
                maxSimultaneousSelections = 1;
                maxSelectionsBehaviour = MultipleSelectionMode.NewestSelectionReplacesOldest;
            }

            // Set last. The setters used above do not check this flag, so Init never re-enters
            // itself.
            isInitialized = true;
        }

        public virtual void RefreshButtonList() {
            if (!isInitialized) {
                Init();
            }

            for (int i = 0, count = buttons.Count; i < count; i++) {
                // Unsubscribe from the old list first. Buttons that survive the refresh would
                // otherwise receive a second handler and report every change twice.
                buttons[i].OnHighlighted -= OnChildButtonHighlighted;
                buttons[i].OnSelected -= OnChildButtonSelected;
            }

            // This overload clears and refills the given list; passing true also collects
            // components on inactive children and on this GameObject itself.
            gameObject.GetComponentsInChildren<NavigableButton>(true, buttons);

            // Removal runs backwards so later indices stay valid after each RemoveAt.
            for (int i = buttons.Count - 1; i >= 0; i--) {
                if (buttons[i].excludeFromGroups) {
                    buttons.RemoveAt(i);
                }
            }

            for (int i = 0, count = buttons.Count; i < count; i++) {
                NavigableButton b = buttons[i];
                b.OnHighlighted += OnChildButtonHighlighted;
                b.OnSelected += OnChildButtonSelected;
                if (isTabbedGroup) {
                    // Tab buttons cannot toggle themselves off or repeat a selection, which keeps
                    // exactly one tab selected.
                    b.isToggle = false;
                    b.SetAllowRepeatSelections(false);
                }
            }

            CalculateBounds();

            FindDefaultButton();
        }
        
        /// <summary>
        /// Builds an axis-aligned box around the visible buttons' rects, with z size 0. For
        /// example, two visible buttons spanning x 0..100 and 150..200 give centre x 100 and width
        /// 200. With no visible button, the box has zero size at the origin.
        /// </summary>
        public void CalculateBounds() {
            if (!isInitialized) {
                Init();
            }

            float minX = 0, maxX = 0, minY = 0, maxY = 0;
            // The first visible button seeds all four extremes, so the zero initial values never
            // take part in a comparison.
            bool hasSetABound = false;
            for (int i = 0, count = buttons.Count; i < count; i++) {
                if (buttons[i].IsVisible) {
                    float lX, rX, bY;
                    float tY = 0;
                    buttons[i].RectTransform.GetMinMaxXY(out lX, out rX, out bY, out tY);
                    if (!hasSetABound || lX < minX) {
                        minX = lX;
                    }
                    if (!hasSetABound || rX > maxX) {
                        maxX = rX;
                    }
                    if (!hasSetABound || bY < minY) {
                        minY = bY;
                    }
                    if (!hasSetABound || tY > maxY) {
                        maxY = tY;
                    }
                    hasSetABound = true;
                }
            }

            Vector3 center = new Vector3((maxX + minX) * 0.5f, (maxY + minY) * 0.5f, 0);
            Vector3 size = new Vector3(maxX - minX, maxY - minY, 0);
            bounds = new Bounds(center, size);
        }

        /// <summary>
        /// Tries the default button first. If that fails (missing or not highlightable), it
        /// highlights the first highlightable button in list order. Returns false only when none
        /// can be highlighted.
        /// </summary>
        public bool NavigateToDefaultButton() {
            if (!isInitialized) {
                Init();
            }

            if (!IsNavigationEnabled) {
                return false;
            }

            bool didHighlightANewButton = false;
            if (defaultButton != null) {
                didHighlightANewButton = NavigateTo(defaultButton);
            }

            if (!didHighlightANewButton) {
                // if the above failed, just find a button to highlight
                for (int i = 0, count = buttons.Count; i < count; i++) {
                    didHighlightANewButton = NavigateTo(i);
                    if (didHighlightANewButton) {
                        break;
                    }
                }
            }

            return didHighlightANewButton;

        }

        /// <summary>
        /// An out-of-range index returns false rather than throwing.
        /// </summary>
        public bool NavigateTo(int index) {
            if (!isInitialized) {
                Init();
            }

            if (!IsNavigationEnabled) {
                return false;
            }

            return index >= 0 && index < buttons.Count && HighlightNavigableButton(buttons[index]);
        }

        /// <summary>
        /// The button must belong to this group; a foreign button returns false.
        /// </summary>
        public bool NavigateTo(NavigableButton button) {
            if (!isInitialized) {
                Init();
            }

            if (!IsNavigationEnabled) {
                return false;
            }

            for (int i = 0, count = buttons.Count; i < count; i++) {
                if (buttons[i] == button) {
                    return HighlightNavigableButton(buttons[i]);
                }
            }
            return false;
        }

        /// <summary>
        /// Moves by a number of positions in list order and clamps at the ends instead of wrapping.
        /// With 4 buttons and the highlight at index 2, a jump of +5 targets 3 and a jump of -5
        /// targets 0. If the target cannot be highlighted, it returns false without trying a
        /// neighbour.
        /// </summary>
        public bool JumpNavigate(int buttonsToJump) {
            if (!isInitialized) {
                Init();
            }

            if (!IsNavigationEnabled) {
                return false;
            }

            if (highlightedButton == null) {
                // With nothing highlighted, the first jump only highlights the default, whatever
                // the jump size.
                return NavigateToDefaultButton();
            }

            if (buttonsToJump == 0) {
                return false;
            }

            // Stays -1 when the highlighted button is not in the list, so a jump of +1 then
            // targets index 0.
            int indexOfHighlightedButton = -1;
            for (int i = 0, count = buttons.Count; i < count; i++) {
                if (buttons[i] == highlightedButton) {
                    indexOfHighlightedButton = i;
                    break;
                }
            }

            int indexToAttemptNaviTo = indexOfHighlightedButton + buttonsToJump;
            if (indexToAttemptNaviTo < 0) {
                indexToAttemptNaviTo = 0;
            } else if (indexToAttemptNaviTo >= buttons.Count) {
                indexToAttemptNaviTo = buttons.Count - 1;
            }

            return NavigateTo(indexToAttemptNaviTo);
        }

        /// <summary>
        /// These record the last NavigateTowards direction, its two cone edges and its origin
        /// point.
        /// </summary>
        private Vector2 debugDirection;
        private Vector2 debugLeftOfDirection;
        private Vector2 debugRightOfDirection;
        private Vector2 debugComingFrom;

        /// <summary>
        /// Finds the best button in the cone around the direction and highlights it. Each candidate
        /// scores directionBias times its dot product plus distanceBias times nearestSqr over its
        /// own squared distance. If nothing lies in the cone, it may wrap to the farthest button in
        /// the opposite cone. Returns true only when a highlight was made.
        /// </summary>
        public virtual bool NavigateTowards(Vector2 direction) {
            if (!isInitialized) {
                Init();
            }

            if (!IsNavigationEnabled) {
                return false;
            }

            debugDirection = direction;
            // Rotating about z by plus and minus half the cone gives the cone's two edge
            // directions.
            debugLeftOfDirection = (Vector2)(Quaternion.Euler(0, 0, coneOfTolerance * 0.5f) * debugDirection);
            debugRightOfDirection = (Vector2)(Quaternion.Euler(0, 0, -coneOfTolerance * 0.5f) * debugDirection);

            if (buttons.Count == 0) {
                return false;
            }

            if (navigateFrom == NavigateFrom.RadialCenter) {
                // In radial mode a released stick (zero vector) clears the highlight. An existing
                // highlight is not needed, because the origin is fixed.
                if (direction == Vector2.zero) {
                    UnhighlightAllButtons();
                    return false;
                }
            } else {
                if (direction == Vector2.zero) {
                    // A zero direction in other modes marks the input as released, which
                    // re-enables wrap-around under forceStopBeforeLooping.
                    isWaitingForStopBeforeLooping = false;
                    return false;
                }

                if (HighlightedButton == null) {
                    // The first non-zero input with nothing highlighted only highlights the
                    // default instead of moving.
                    return NavigateToDefaultButton();
                }
            }

            NavigableSliderBar highlightedSlider = HighlightedButton as NavigableSliderBar;
            // A highlighted slider gets the direction first; navigation moves on only if the
            // slider does not consume it.
            if (highlightedSlider != null && highlightedSlider.NavigateTowards(direction)) {
                return true;
            }

            NavigableButton bestButton = null;
            float lowestDistanceSqr = float.MaxValue;
            NavigableButton wrapAroundButton = null;
            float highestDistanceSqrForWrapAround = 0;

            // Cosine of the half-angle; a dot product above it means the button lies inside the
            // cone. A cone of 90 gives about 0.707.
            float cosBound = Mathf.Cos(Mathf.Deg2Rad * coneOfTolerance * 0.5f);

            Vector2 comingFrom;
            if (navigateFrom == NavigateFrom.ButtonCenters) {
                comingFrom = (Vector2)HighlightedButton.RectTransform.GetCenterPoint();
            } else if (navigateFrom == NavigateFrom.ButtonEdges) {
                comingFrom = (Vector2)HighlightedButton.RectTransform.GetPointOnRectMostInDirection(direction);
            }else if (navigateFrom == NavigateFrom.RadialCenter) {
                comingFrom = (Vector2)(radialCenterTransform != null ? radialCenterTransform.position : Transform.position);
            }else {
                comingFrom = (Vector2)HighlightedButton.RectTransform.position;
            }

            debugComingFrom = comingFrom;

            Dictionary<NavigableButton, float> buttonDirectionScore = new Dictionary<NavigableButton, float>();
            Dictionary<NavigableButton, float> buttonDistanceScore = new Dictionary<NavigableButton, float>();

            for (int i = 0, count = buttons.Count; i < count; i++) {
                NavigableButton button = buttons[i];

                // Outside radial mode the current button is never its own target; in radial mode
                // it competes like any other.
                if (navigateFrom != NavigateFrom.RadialCenter && button == HighlightedButton) {
                    continue;
                }

                if (button.IsHighlightable) {
                    // Measuring to the nearest point of each candidate's rect rather than its
                    // centre favours large buttons that reach toward the origin.
                    Vector2 pointOnOtherButtonClosestToCurrent = (Vector2)button.RectTransform.GetPointOnRectClosestToWorldPoint(comingFrom);
                    Vector2 offsetToOtherButton = pointOnOtherButtonClosestToCurrent - comingFrom;
                    float angleDotProd = Vector2.Dot(offsetToOtherButton.normalized, direction.normalized);
                    float distanceToOtherButtonSqr = offsetToOtherButton.sqrMagnitude;
                    // A squared distance below epsilon means the origin touches or lies inside the
                    // candidate. Its normalized offset would be zero, giving a dot of 0, so it is
                    // accepted anyway with the full direction score.
                    bool isOccupyingSamePosition = distanceToOtherButtonSqr < 0 + Mathf.Epsilon;

                    if (angleDotProd > cosBound || isOccupyingSamePosition) {

                        buttonDirectionScore[button] = isOccupyingSamePosition ? directionBias : (angleDotProd * directionBias);
                        buttonDistanceScore[button] = distanceToOtherButtonSqr;

                        if (distanceToOtherButtonSqr < lowestDistanceSqr) {
                            lowestDistanceSqr = distanceToOtherButtonSqr;
                        }

                    } else if (-angleDotProd > cosBound) {
                        if (distanceToOtherButtonSqr > highestDistanceSqrForWrapAround) {
                            wrapAroundButton = button;
                            highestDistanceSqrForWrapAround = distanceToOtherButtonSqr;
                        }
                    }
                }
            }


            // Example with both biases at 0.5: A has dot 0.9 and squared distance 100, B has dot
            // 1.0 and squared distance 400. A scores 0.45 + 0.5 = 0.95 and B scores 0.5 + 0.125 =
            // 0.625, so A wins. A total of 0 never beats the starting maxScore.
            float maxScore = 0;
            foreach (var buttonItr in buttonDirectionScore) {
                NavigableButton button = buttonItr.Key;

                // A zero distance gets the full distanceBias, which avoids dividing by zero.
                float normalizedDistanceScore = buttonDistanceScore[button] != 0 ? (lowestDistanceSqr / buttonDistanceScore[button]) * distanceBias : distanceBias;

                float score = normalizedDistanceScore + buttonDirectionScore[button];
                if (score > maxScore) {
                    maxScore = score;
                    bestButton = button;
                }
            }

            if (bestButton != null) {
                // Any successful directional move blocks a later wrap until a zero direction is
                // seen.
                isWaitingForStopBeforeLooping = true;

                return HighlightNavigableButton(bestButton);
            }

            if (allowLooping && wrapAroundButton != null) {
                if (!forceStopBeforeLooping) {
                    isWaitingForStopBeforeLooping = true;
                    return HighlightNavigableButton(wrapAroundButton);
                } else if (forceStopBeforeLooping && !isWaitingForStopBeforeLooping) {
                    isWaitingForStopBeforeLooping = true;
                    return HighlightNavigableButton(wrapAroundButton);
                }
            }

            // A failed move also counts as needing a release, so the next push in the same
            // direction will not wrap under forceStopBeforeLooping.
            isWaitingForStopBeforeLooping = true;
            return false;
        }

        /// <summary>
        /// Same fallback as NavigateToDefaultButton, but for selection: the default button first,
        /// then the first selectable button in list order.
        /// </summary>
        public bool SelectDefaultButton() {
            if (!isInitialized) {
                Init();
            }

            if (!IsNavigationEnabled) {
                return false;
            }

            bool didSelectOpenDefaultButton = false;
            if (defaultButton != null) {
                didSelectOpenDefaultButton = SelectNavigableButton(defaultButton);
            }

            if (!didSelectOpenDefaultButton) {
                for (int i = 0, count = buttons.Count; i < count; i++) {
                    didSelectOpenDefaultButton = SelectNavigableButton(buttons[i]);
                    if (didSelectOpenDefaultButton) {
                        break;
                    }
                }
            }

            return didSelectOpenDefaultButton;
        }

        /// <summary>
        /// Unlike the navigation methods, this does not check IsNavigationEnabled.
        /// </summary>
        public bool SelectHighlightedButton() {
            if (!isInitialized) {
                Init();
            }

            return HighlightedButton != null && SelectNavigableButton(HighlightedButton);
        }

        /// <summary>
        /// Only membership is checked before AlternateSelect is called on the highlighted button.
        /// </summary>
        public bool AlternateSelectHighlightedButton() {
            if (!isInitialized) {
                Init();
            }

            return highlightedButton != null && AlternateSelectNavigableButton(highlightedButton);
        }

        /// <summary>
        /// By default only the tracked highlight is cleared. Forcing sends Highlight(false) to
        /// every member, which also reaches buttons whose highlight the group is not tracking.
        /// </summary>
        public void UnhighlightAllButtons(bool forceAllButtonsToUnhighlight = false) {
            if (!isInitialized) {
                Init();
            }

            if (forceAllButtonsToUnhighlight) {
                for (int i = 0, count = buttons.Count; i < count; i++) {
                    buttons[i].Highlight(false);
                }

            } else {
                HighlightNavigableButton(null);
            }
        }

        public void DeselectAllButtons(bool forceAllButtonsToDeselect = false) {
            if (!isInitialized) {
                Init();
            }

            // A tabbed group must keep its one selection, so even a forced deselect does nothing.
            if (isTabbedGroup) {
                return;
            }

            if (forceAllButtonsToDeselect) {
                for (int i = 0, count = buttons.Count; i < count; i++) {
                    buttons[i].Select(false);
                }

            } else {
                // Passing null makes SelectNavigableButton deselect every tracked selection.
                SelectNavigableButton(null);
            }
        }

        public void EnableAllButtons(bool enable) {
            if (!isInitialized) {
                Init();
            }

            for (int i = 0, count = buttons.Count; i < count; i++) {
                // When disabling, a tabbed group leaves its selected tab enabled.
                if (isTabbedGroup && !enable && buttons[i] == FirstSelectedButton) {
                    continue;
                }
                buttons[i].SetEnabled(enable);
            }
        }

        public void EnableButton(int index, bool doEnable) {
            if (!isInitialized) {
                Init();
            }

            if (index >= 0 && index < buttons.Count) {
                if (isTabbedGroup && !doEnable && buttons[index] == FirstSelectedButton) {
                    return;
                }
                buttons[index].SetEnabled(doEnable);
            }
        }

        public void ShowAllButtons(bool doShow) {
            if (!isInitialized) {
                Init();
            }

            for (int i = 0, count = buttons.Count; i < count; i++) {
                // When hiding, a tabbed group leaves its selected tab visible.
                if (isTabbedGroup && !doShow && buttons[i] == FirstSelectedButton) {
                    continue;
                }
                buttons[i].SetVisible(doShow);
            }
        }

        public void ShowButton(int index, bool doShow) {
            if (!isInitialized) {
                Init();
            }

            if (index >= 0 && index < buttons.Count) {
                if (isTabbedGroup && !doShow && buttons[index] == FirstSelectedButton) {
                    return;
                }
                buttons[index].SetVisible(doShow);
            }
        }

        /// <summary>
        /// Returns the highlightable button whose rect lies nearest the position, or null when none
        /// is highlightable. IsNavigationEnabled is ignored.
        /// </summary>
        public NavigableButton GetHighlightableButtonClosestToPosition(Vector3 position) {

            NavigableButton closestButton = null;
            float closestDistanceSqr = float.MaxValue;
            for (int i = 0; i < buttons.Count; i++) {
                if (buttons[i].IsHighlightable) {
                    Vector3 pointOnButton = buttons[i].RectTransform.GetPointOnRectClosestToWorldPoint(position);
                    float distanceToButtonSqr = (pointOnButton - position).sqrMagnitude;
                    if (distanceToButtonSqr < closestDistanceSqr) {
                        closestDistanceSqr = distanceToButtonSqr;
                        closestButton = buttons[i];
                    }
                }
            }
            return closestButton;
        }

        /// <summary>
        /// Returns true when either edge ray of the cone hits the group's bounds. The
        /// coneOfTolerance parameter is used as given and is not clamped. The debug locals hide the
        /// fields of the same name and do not update them.
        /// </summary>
        public bool DoesGroupIntersectConeOfTolerance(Vector3 comingFrom, Vector3 direction, float coneOfTolerance, bool recalculateBoundsFirst = true) {

            if (recalculateBoundsFirst) {
                CalculateBounds();
            }

            Vector3 debugLeftOfDirection = Quaternion.Euler(0, 0, coneOfTolerance * 0.5f) * direction;
            Vector3 debugRightOfDirection = Quaternion.Euler(0, 0, -coneOfTolerance * 0.5f) * direction;

            bool isIntersected = false;

            Ray leftRay = new Ray(comingFrom, debugLeftOfDirection * 100);
            isIntersected = bounds.IntersectRay(leftRay);
            if (!isIntersected) {
                Ray rightRay = new Ray(comingFrom, debugRightOfDirection * 100);
                isIntersected = bounds.IntersectRay(rightRay);
            }

            return isIntersected;
        }

        public bool HasHighlightableButton() {
            for (int i = 0, count = buttons.Count; i < count; i++) {
                if (buttons[i].IsHighlightable) {
                    return true;
                }
            }
            return false;
        }

        public void SetGroupHighlight(bool doHighlight) {
            isGroupHighlightForcedOn = doHighlight;
            UpdateGroupHighlight();
        }

        /// <summary>
        /// Requires a non-null member of this group, navigation enabled, and the button currently
        /// highlightable.
        /// </summary>
        public bool CanNavigateToButton(NavigableButton button) {
            if (!isInitialized) {
                Init();
            }

            if (button == null || !buttons.Contains(button) || !IsNavigationEnabled) {
                return false;
            }
            return button.IsHighlightable;
        }

        private bool isGroupHighlightForcedOn = false;
        /// <summary>
        /// Cached result of CalculateBounds, read directly by DoesGroupIntersectConeOfTolerance
        /// when it skips recalculation.
        /// </summary>
        Bounds bounds;

        private GameInputListener inputListener;

        /// <summary>
        /// Moves the scheme-change subscription from the old listener to the new one. It then calls
        /// the hook once with the current scheme, so a subclass starts in sync. Passing the same
        /// listener does nothing, and passing null only unsubscribes.
        /// </summary>
        public void SetInputListener(GameInputListener inputListener) {
            if (!isInitialized) {
                Init();
            }

            if (this.inputListener != inputListener) {
                if (this.inputListener != null) {
                    this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                }
                this.inputListener = inputListener;
                if (this.inputListener != null) {
                    this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                    OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
                }
            }
        }

        /// <summary>
        /// Only for tabbed or single-selection groups. It searches forward from the current
        /// selection and wraps, trying the current button last. With 4 buttons and index 3
        /// selected, it tries 0, 1, 2, then 3. It calls Select directly, so limits are applied by
        /// OnChildButtonSelected when the button reports back.
        /// </summary>
        public bool SelectNextButton() {
            if (!isInitialized) {
                Init();
            }

            if (!isTabbedGroup && maxSimultaneousSelections != 1) {
                return false;
            }

            if (FirstSelectedButton == null) {
                return SelectDefaultButton();
            }

            // IndexOf gives -1 for a button no longer in the list, so the search starts at index
            // 0.
            int indexOfSelectedButton = buttons.IndexOf(FirstSelectedButton);
            int startingIndex = indexOfSelectedButton + 1;
            int i = startingIndex;
            for (int attempt = 0, count = buttons.Count; attempt < count; attempt++) {
                if (i >= buttons.Count) {
                    i = 0;
                }
                NavigableButton b = buttons[i];
                if (b.IsSelectable) {
                    b.Select(true);
                    return true;
                }
                i++;
            }
            return false;
        }

        /// <summary>
        /// Mirror of SelectNextButton, searching backwards with wrap. A missing current button
        /// gives a start of -2, which wraps to the last index.
        /// </summary>
        public bool SelectPreviousButton() {
            if (!isInitialized) {
                Init();
            }

            if (!isTabbedGroup && maxSimultaneousSelections != 1) {
                return false;
            }

            if (FirstSelectedButton == null) {
                return SelectDefaultButton();
            }

            int indexOfSelectedButton = buttons.IndexOf(FirstSelectedButton);
            int startingIndex = indexOfSelectedButton - 1;
            int i = startingIndex;
            for (int attempt = 0, count = buttons.Count; attempt < count; attempt++) {
                if (i < 0) {
                    i = buttons.Count - 1;
                }
                NavigableButton b = buttons[i];
                if (b.IsSelectable) {
                    b.Select(true);
                    return true;
                }
                i--;
            }
            return false;
        }

        /// <summary>
        /// Cycles forward from the highlight, wrapping, and highlights the first highlightable
        /// button. The old highlight is cleared by OnChildButtonHighlighted when the new one
        /// reports in. IsNavigationEnabled is not checked here.
        /// </summary>
        public bool HighlightNextButton() {
            if (!isInitialized) {
                Init();
            }

            if (HighlightedButton == null) {
                return NavigateToDefaultButton();
            }

            int indexOfHighlightedButton = buttons.IndexOf(HighlightedButton);
            int startingIndex = indexOfHighlightedButton + 1;
            int i = startingIndex;
            for (int attempt = 0, count = buttons.Count; attempt < count; attempt++) {
                if (i >= buttons.Count) {
                    i = 0;
                }
                NavigableButton b = buttons[i];
                if (b.IsHighlightable) {
                    b.Highlight(true);
                    return true;
                }
                i++;
            }
            return false;
        }

        /// <summary>
        /// Backward counterpart of HighlightNextButton, wrapping from index 0 to the last button.
        /// </summary>
        public bool HighlightPreviousButton() {
            if (!isInitialized) {
                Init();
            }

            if (HighlightedButton == null) {
                return NavigateToDefaultButton();
            }

            int indexOfHighlightedButton = buttons.IndexOf(HighlightedButton);
            int startingIndex = indexOfHighlightedButton - 1;
            int i = startingIndex;
            for (int attempt = 0, count = buttons.Count; attempt < count; attempt++) {
                if (i < 0) {
                    i = buttons.Count - 1;
                }
                NavigableButton b = buttons[i];
                if (b.IsHighlightable) {
                    b.Highlight(true);
                    return true;
                }
                i--;
            }
            return false;
        }

        public bool IsAButtonHoveredByMouse() {
            foreach (var button in buttons) {
                if (button.IsHoveredByMouse) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hook for subclasses; SetInputListener calls it on every scheme change and once when the
        /// listener is attached.
        /// </summary>
        protected virtual void OnInputSchemeChanged(GameInputScheme inputScheme) {

        }

        /// <summary>
        /// The first flagged button in list order becomes the default, and later flagged buttons
        /// have their flag cleared, so at most one stays flagged. If none is flagged, the previous
        /// defaultButton is kept.
        /// </summary>
        private void FindDefaultButton() {
            bool didFindDefaultButton = false;
            for (int i = 0, count = buttons.Count; i < count; i++) {
                if (buttons[i].isDefaultButton && !didFindDefaultButton) {
                    defaultButton = buttons[i];
                    didFindDefaultButton = true;
                } else if (buttons[i].isDefaultButton) {
                    buttons[i].isDefaultButton = false;
                }
            }
        }

        /// <summary>
        /// Null clears the tracked highlight and always returns true. A member that is already
        /// highlighted also returns true. HighlightedButton is not assigned here; it follows from
        /// the button's OnHighlighted report.
        /// </summary>
        protected bool HighlightNavigableButton(NavigableButton button) {
            if (button == null) {
                if (HighlightedButton != null) {
                    HighlightedButton.Highlight(false);
                }
                return true;
            }

            for (int i = 0, count = buttons.Count; i < count; i++) {
                if (buttons[i] == button) {
                    if (button.IsHighlightable) {
                        if (HighlightedButton != null && HighlightedButton != buttons[i]) {
                            HighlightedButton.Highlight(false);
                        }
                        buttons[i].Highlight(true);
                        return true;
                    } else {
                        return false;
                    }
                }
            }
            return false;
        }

        private bool SelectNavigableButton(NavigableButton button) {

            // Trims an over-limit selection from the oldest end. The loop can only end if each
            // Select(false) reports back and OnChildButtonSelected removes index 0; the Count > 0
            // test stops it once the list is empty.
            if (selectedButtons.Count > maxSimultaneousSelections) {
                while (selectedButtons.Count > maxSimultaneousSelections && selectedButtons.Count > 0) {
                    selectedButtons[0].Select(false);
                }
            }

            if (button == null) {
                // A tabbed group cannot be emptied this way.
                if (isTabbedGroup) {
                    return false;
                }
                if (FirstSelectedButton != null) {
                    for (int i = selectedButtons.Count - 1; i >= 0; i--) {
                        selectedButtons[i].Select(false);
                    }
                }
                return true;
            }

            if (maxSimultaneousSelections <= 0) {
                return false;
            }

            // Rejects a new selection at the limit under NoNewSelectionsAtMax before the button is
            // touched. Re-selecting an already selected button is still allowed.
            if (selectedButtons.Count == maxSimultaneousSelections && maxSelectionsBehaviour == MultipleSelectionMode.NoNewSelectionsAtMax && !selectedButtons.Contains(button)) {
                OnSelectionRejectedBecauseMaxSelectionsReached(this, button);
                return false;
            }

            if (buttons.Contains(button) && button.IsSelectable) {
                button.Select(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only membership is checked; IsSelectable is not.
        /// </summary>
        private bool AlternateSelectNavigableButton(NavigableButton button) {
            for (int i = 0, count = buttons.Count; i < count; i++) {
                if (buttons[i] == button) {
                    buttons[i].AlternateSelect();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps one highlight per group: when a different member reports a highlight, the previous
        /// one is told to unhighlight before HighlightedButton moves. The change event fires only
        /// when the value actually differs, and never for null to null.
        /// </summary>
        private void OnChildButtonHighlighted(NavigableButton button, bool wasHighlighted) {
            if (buttons.Contains(button)) {
                NavigableButton currentHighlightedButton = HighlightedButton;
                if (wasHighlighted && HighlightedButton != button) {
                    if (currentHighlightedButton != null) {
                        currentHighlightedButton.Highlight(false);
                    }
                    HighlightedButton = button;
                } else if (!wasHighlighted && HighlightedButton == button) {
                    HighlightedButton = null;
                }

                if (!(currentHighlightedButton == null && HighlightedButton == null)) {
                    if (currentHighlightedButton != HighlightedButton) {
                        OnHighlightedButtonChanged(this, currentHighlightedButton, HighlightedButton);
                    }
                }
            }
        }

        /// <summary>
        /// Called when a member reports a selection change; enforces the limit and maintains
        /// selectedButtons. A rejected selection is undone by calling Select(false) on the button.
        /// </summary>
        private void OnChildButtonSelected(NavigableButton button, bool wasSelected) {
            if (button != null && buttons.Contains(button)) {
                OnButtonSelected(this, button, wasSelected);

                NavigableButton previouslySelectedButton = FirstSelectedButton;
                if (wasSelected) {
                    // A limit of zero or below undoes every selection as soon as it is reported.
                    if (maxSimultaneousSelections <= 0) {
                        button.Select(false);
                        return;
                    }
                    // only add to selection if it was allowed
                    if (!selectedButtons.Contains(button)) {
                        if (selectedButtons.Count == maxSimultaneousSelections && maxSelectionsBehaviour == MultipleSelectionMode.NoNewSelectionsAtMax) {
                            // disallow selections past selection limit
                            button.Select(false);
                            OnSelectionRejectedBecauseMaxSelectionsReached(this, button);
                            return;
                        } else if (selectedButtons.Count == maxSimultaneousSelections && maxSelectionsBehaviour == MultipleSelectionMode.NewestSelectionReplacesOldest) {
                            // make space first
                            if (selectedButtons.Count > 0) {
                                selectedButtons[0].Select(false);
                            }
                            selectedButtons.Add(button);
                            OnSelectedButtonsChanged(this, button, wasSelected, selectedButtons.Count, selectedButtons.Count >= maxSimultaneousSelections);
                        } else if (selectedButtons.Count < maxSimultaneousSelections) {
                            selectedButtons.Add(button);
                            OnSelectedButtonsChanged(this, button, wasSelected, selectedButtons.Count, selectedButtons.Count >= maxSimultaneousSelections);
                        }
                    }

                } else if (!wasSelected && selectedButtons.Contains(button)) {
                    selectedButtons.Remove(button);
                    OnSelectedButtonsChanged(this, button, wasSelected, selectedButtons.Count, selectedButtons.Count >= maxSimultaneousSelections);
                }

                // Compares the oldest selection before and after. The event fires on any change,
                // including to or from null.
                if (previouslySelectedButton != null || FirstSelectedButton != null) {
                    if (previouslySelectedButton != FirstSelectedButton) {
                        //alert that the first selected button has changed
                        OnFirstSelectedButtonChanged(this, previouslySelectedButton, FirstSelectedButton);
                    }
                }

                // Both operands are bool, so the non-short-circuit & gives the same result as &&.
                if (autoDeselectButtons & wasSelected) {
                    DeselectAllButtons();
                }
            }
        }

        /// <summary>
        /// The highlight object is shown when a button is highlighted or the group highlight is
        /// forced on.
        /// </summary>
        private void UpdateGroupHighlight() {
            if (highlightObject != null) {
                highlightObject.SetActive(highlightedButton != null || isGroupHighlightForcedOn);
            }
        }

        /// <summary>
        /// ButtonPivots uses the highlighted RectTransform's position, which is its pivot. Any
        /// value not matched explicitly in NavigateTowards takes that same branch.
        /// </summary>
        public enum NavigateFrom {
            ButtonEdges,
            ButtonCenters,
            ButtonPivots,
            RadialCenter
        }

        /// <summary>
        /// NewestSelectionReplacesOldest drops selectedButtons[0] to make room;
        /// NoNewSelectionsAtMax rejects the new button and raises
        /// OnSelectionRejectedBecauseMaxSelectionsReached.
        /// </summary>
        public enum MultipleSelectionMode {
            NewestSelectionReplacesOldest,
            NoNewSelectionsAtMax            
        }
    }
}
