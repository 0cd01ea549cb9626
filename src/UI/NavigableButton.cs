/*
 * A UI button component that tracks visible, enabled, highlighted and selected state and shows it
 * through optional animating panels, legacy images, text effectors and UI audio. Init runs lazily
 * from Awake or from any public entry point that finds it not yet run; it clones panel prefabs as
 * children and sets their starting visibility instantly. Highlight and Select change state through
 * private setters that raise OnHighlighted and OnSelected, then refresh the text effectors.
 * Hold-to-select shares fillImage and two coroutine handles between a fill coroutine and a drain
 * coroutine. Pointer callbacks feed mouse input into the same Highlight and Select paths.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using static Peltetix.SRRW.UI.ControllerSupport;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Events pass the button itself, so one handler can serve many buttons; in this class the
    /// state flags are changed through Highlight, Select, SetEnabled and SetVisible.
    /// </summary>
    public class NavigableButton : GameMonoBehaviour, IPooledObject, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [Header("General Settings")]
        public bool isDefaultButton = false;
        public bool excludeFromGroups = false;
        /// <summary>
        /// Read by IsHighlightable and SetEnabled; when false, disabling the button also clears its
        /// highlight.
        /// </summary>
        public bool allowHighlightingWhenDisabled = true;
        public bool isToggle = false;
        /// <summary>
        /// Pointer callbacks act only when this is true and the cursor is visible; the hover flag
        /// is tracked either way.
        /// </summary>
        public bool acceptStandardMouseEvents;
        /// <summary>
        /// Used in two places: IsSelectable ignores visibility when it is set, and
        /// SetVisible(false) keeps the selection. SetEnabled(false) still deselects regardless.
        /// </summary>
        public bool keepSelectionWhenDisabled;
        /// <summary>
        /// When assigned, showing and hiding go through this panel's animation instead of
        /// activating or deactivating the GameObject.
        /// </summary>
        [SerializeField] private AnimatingPanel visibilityControlPanel = null;

        [Header("Animating Panels")]
        public Transform instantiatePanelsBefore;
        public AnimatingPanel notSelectedPanel;
        public AnimatingPanel selectedPanel;
        public AnimatingPanel highlightedPanel;
        public AnimatingPanel disabledPanel;

        [Header("State Change Animations")]
        public AnimatingPanel onSelectedPanel;

        [Header("Text")]
        public TextMeshProUGUI buttonText;
        public TextMeshEffector highlightedTextEffector;
        public TextMeshEffector selectedTextEffector;
        public TextMeshEffector disabledTextEffector;

        [Header("Input Icon")]
        [SerializeField] private Image inputIcon;
        [SerializeField] private GameObject inputIconRoot;
        /// <summary>
        /// Input schemes for which the input icon stays hidden even when a sprite is available.
        /// </summary>
        [SerializeField] private List<GameInputScheme> disableIconSchemes;

        [Header("Select on Fill")]
        [SerializeField] private Image fillImage;

        [Header("Audio")]
        public bool useDefaultAudioIfNull = true;
        public AudioClip highlightedAudio;
        public AudioClip selectedAudio;
        public AudioClip holdToSelectAudio;

        [Header("Obsolete: Images")]
        public Image highlightImage;
        public Image selectedImage;
        public Image disabledImage;

        protected bool isInitialized = false;

        protected Transform myTransform;
        protected RectTransform myRectTransform;
        protected bool isEnabled;
        protected bool isHighlighted;
        protected bool isSelected;
        /// <summary>
        /// When true, every assignment to IsSelected raises OnSelected even if the value is
        /// unchanged; when false, only real changes raise it.
        /// </summary>
        protected bool allowRepeatSelections = true;

        /// <summary>
        /// Runs Init on first access so the cached transform can be read before Awake.
        /// </summary>
        public Transform Transform
        {
            get
            {
                if (!isInitialized)
                {
                    Init();
                }
                return myTransform;
            }
        }
        public RectTransform RectTransform
        {
            get
            {
                if (!isInitialized)
                {
                    Init();
                }
                return myRectTransform;
            }
        }

        public AnimatingPanel VisibilityControlPanel
        {
            get { return visibilityControlPanel; }
        }
        /// <summary>
        /// An assigned visibility panel takes priority; otherwise activeInHierarchy is used, and
        /// Unity's overloaded null check gives false once the object is destroyed.
        /// </summary>
        public virtual bool IsVisible
        {
            get
            {
                if (VisibilityControlPanel != null)
                {
                    return VisibilityControlPanel.IsVisible;
                }
                else if (this.gameObject != null)
                {
                    return this.gameObject.activeInHierarchy;
                }
                else
                {
                    return false;
                }
            }
        }
        public bool IsEnabled
        {
            get { return isEnabled; }
        }
        /// <summary>
        /// Hidden buttons are never highlightable; disabled ones are highlightable only when
        /// allowHighlightingWhenDisabled is set.
        /// </summary>
        public bool IsHighlightable
        {
            get
            {
                if (!this.IsVisible)
                {
                    return false;
                }
                else if (!this.IsEnabled && !allowHighlightingWhenDisabled)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Being enabled is always required; visibility is required unless
        /// keepSelectionWhenDisabled is set.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                return (IsEnabled && (keepSelectionWhenDisabled || IsVisible));
            }
        }
        public bool IsHighlighted
        {
            get
            {
                return isHighlighted;
            }
            // OnHighlighted fires only when the value actually changes.
            private set
            {
                if (isHighlighted != value)
                {
                    isHighlighted = value;
                    OnHighlighted(this, isHighlighted);
                }
            }
        }
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            private set
            {
                // Equivalent to allowRepeatSelections || isSelected != value. With the default
                // true, two Select(true) calls in a row raise OnSelected twice.
                if (allowRepeatSelections || (!allowRepeatSelections && isSelected != value))
                {
                    isSelected = value;
                    OnSelected(this, isSelected);
                }
            }
        }
        public string ButtonText
        {
            get
            {
                if (buttonText != null)
                {
                    return buttonText.text;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Duration in seconds of a hold-to-select fill; a non-positive value is replaced with 0.1
        /// when a fill starts.
        /// </summary>
        public float FillToSelectTime { get; set; } = 1.0f;

        /// <summary>
        /// Events start with an empty delegate so they can be invoked without null checks.
        /// </summary>
        public event System.Action<NavigableButton, bool> OnHighlighted = delegate { };
        public event System.Action<NavigableButton, bool> OnSelected = delegate { };
        public event System.Action OnAlternateSelect = delegate { };

        private GameInputListener inputListener;
        private string inputActionName;

        /// <summary>
        /// A non-null handle marks a coroutine as started. It is cleared only by the Start and Stop
        /// methods, not when the coroutine finishes.
        /// </summary>
        private Coroutine startFillCoroutine;
        private Coroutine stopFillCoroutine;

        /// <summary>
        /// Clears the cached hover flag once the button is hidden, so a hover recorded before
        /// hiding does not survive the button being shown again.
        /// </summary>
        public bool IsHoveredByMouse
        {
            get
            {
                if (!IsVisible)
                {
                    isHoveredByMouse = false;
                }
                return isHoveredByMouse;
            }
        }

        private bool isHoveredByMouse;

        /// <summary>
        /// ID returned by Play for the hold sound; an empty value means none is playing, which
        /// stops the sound stacking on repeated starts.
        /// </summary>
        private string holdToSelectAudioID;

        #region MonoBehaviour API

        void Awake()
        {
            if (!isInitialized)
            {
                Init();
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Marks the button enabled, hides the input icon and legacy images, zeroes the fill and
        /// sets every panel's starting state with a zero duration. Overrides must call this base
        /// method, because isInitialized is set only here and otherwise Init would rerun on every
        /// guarded call.
        /// </summary>
        protected virtual void Init()
        {
            // Components
            myRectTransform = this.gameObject.GetComponent<RectTransform>();
            myTransform = this.gameObject.GetComponent<Transform>();

            // State
            isEnabled = true;

            // Initial Visibility
            if (inputIcon != null)
            {
                inputIcon.gameObject.SetActive(false);
            }
            if (inputIconRoot != null)
            {
                inputIconRoot.SetActive(false);
            }

            if (disabledImage != null)
            {
                disabledImage.enabled = false;
            }
            if (highlightImage != null)
            {
                highlightImage.enabled = false;
            }
            if (selectedImage != null)
            {
                selectedImage.enabled = false;
            }
            if (fillImage != null)
            {
                fillImage.fillAmount = 0.0f;
            }

            if (notSelectedPanel != null)
            {
                // A field that points at a prefab asset is replaced with a child instance, so
                // later SetVisible calls act on the clone. Only the not-selected panel starts
                // visible.
                if (notSelectedPanel.gameObject.IsPrefabReference())
                {
                    notSelectedPanel = Tools.AddChild<AnimatingPanel>(this.gameObject, notSelectedPanel.gameObject, "Not SelectedPanel", true);
                    if (instantiatePanelsBefore != null)
                    {
                        // Moving to the marker's current index pushes the marker down by one. For
                        // example, with the marker at index 2, the panel takes index 2 and the
                        // marker moves to 3; later panels follow the same path, so they keep their
                        // order before the marker.
                        notSelectedPanel.transform.SetSiblingIndex(instantiatePanelsBefore.GetSiblingIndex());
                    }
                }
                notSelectedPanel.SetVisible(true, 0.0f);
            }
            if (selectedPanel != null)
            {
                if (selectedPanel.gameObject.IsPrefabReference())
                {
                    selectedPanel = Tools.AddChild<AnimatingPanel>(this.gameObject, selectedPanel.gameObject, "SelectedPanel", true);
                    if (instantiatePanelsBefore != null)
                    {
                        selectedPanel.transform.SetSiblingIndex(instantiatePanelsBefore.GetSiblingIndex());
                    }
                }
                selectedPanel.SetVisible(false, 0.0f);
            }
            if (disabledPanel != null)
            {
                if (disabledPanel.gameObject.IsPrefabReference())
                {
                    disabledPanel = Tools.AddChild<AnimatingPanel>(this.gameObject, disabledPanel.gameObject, "DisabledPanel", true);
                    if (instantiatePanelsBefore != null)
                    {
                        disabledPanel.transform.SetSiblingIndex(instantiatePanelsBefore.GetSiblingIndex());
                    }
                }
                disabledPanel.SetVisible(false, 0.0f);
            }
            if (highlightedPanel != null)
            {
                if (highlightedPanel.gameObject.IsPrefabReference())
                {
                    highlightedPanel = Tools.AddChild<AnimatingPanel>(this.gameObject, highlightedPanel.gameObject, "HighlightedPanel", true);
                    if (instantiatePanelsBefore != null)
                    {
                        highlightedPanel.transform.SetSiblingIndex(instantiatePanelsBefore.GetSiblingIndex());
                    }
                }
                highlightedPanel.SetVisible(false, 0.0f);
            }

            if (onSelectedPanel != null)
            {
                onSelectedPanel.SetVisible(false, 0.0f);
            }

            // Set last, after all panels exist.
            isInitialized = true;
        }

        /// <summary>
        /// Hides the selection animation instantly, so it is not showing when the object becomes
        /// active again.
        /// </summary>
        private void OnDisable()
        {
            if (onSelectedPanel != null)
            {
                onSelectedPanel.SetVisible(false, 0.0f);
            }
        }

        public virtual void SetVisible(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (VisibilityControlPanel != null)
            {
                VisibilityControlPanel.SetVisible(doShow);
            }
            else
            {
                this.gameObject.SetActive(doShow);
            }

            // Hide first, then clear state; Highlight(false) and Select(false) pass their guards
            // because those guards only block turning on.
            if (!doShow)
            {
                if (isHighlighted)
                {
                    Highlight(false);
                }
                if (isSelected && !keepSelectionWhenDisabled)
                {
                    Select(false);
                }
            }
        }

        /// <summary>
        /// Shows or hides the disabled image and panel, stores the flag, clears selection and
        /// possibly highlight, then refreshes the text effectors.
        /// </summary>
        public virtual void SetEnabled(bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (disabledImage != null)
            {
                disabledImage.enabled = !doEnable;
            }
            if (disabledPanel != null)
            {
                disabledPanel.SetVisible(!doEnable);
            }

            // Stored before the Select(false) and Highlight(false) calls, so the effector refresh
            // inside them already sees the disabled state.
            isEnabled = doEnable;

            if (!doEnable)
            {
                if (isSelected)
                {
                    Select(false);
                }
                if (isHighlighted && !allowHighlightingWhenDisabled)
                {
                    Highlight(false);
                }
            }

            UpdateTextEffectors();
        }

        /// <summary>
        /// Turning a highlight on is refused when IsHighlightable is false; turning it off always
        /// goes through.
        /// </summary>
        public virtual void Highlight(bool doHighlight = true)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (!IsHighlightable && doHighlight)
            {
                return;
            }

            if (highlightImage != null)
            {
                highlightImage.enabled = doHighlight;
            }
            if (highlightedPanel != null)
            {
                highlightedPanel.SetVisible(doHighlight);
            }

            // Must run before IsHighlighted is assigned, so the sound plays only on an off-to-on
            // change.
            if (!IsHighlighted && doHighlight)
            {
                if (AudioController != null)
                {
                    AudioClip audioClip = (useDefaultAudioIfNull && (highlightedAudio == null)) ?
                        AudioController.DefaultButtonHighlightedClip : highlightedAudio;
                    AudioController.Play(audioClip, 1.0f, false, AudioController.MixerGroup.UI);
                }
            }
            // The setter raises OnHighlighted only if the value changed.
            IsHighlighted = doHighlight;

            UpdateTextEffectors();
        }

        /// <summary>
        /// Refused only when turning on while not selectable. Deselecting always runs and updates
        /// the panels, images and effectors.
        /// </summary>
        public virtual void Select(bool doSelect = true)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (!IsSelectable && doSelect)
            {
                return;
            }

            // For a toggle, Select(true) on a selected button turns into a deselect. The sound
            // below checks the flipped value, so toggling off is silent.
            if ((isToggle && IsSelected) && doSelect)
            {
                doSelect = false;
            }

            if (selectedImage != null)
            {
                selectedImage.enabled = doSelect;
            }
            if (notSelectedPanel != null)
            {
                notSelectedPanel.SetVisible(!doSelect);
            }
            if (selectedPanel != null)
            {
                selectedPanel.SetVisible(doSelect);
            }

            if (doSelect)
            {
                if (onSelectedPanel != null)
                {
                    // An instant hide before showing restarts the show animation even if the panel
                    // is already visible.
                    onSelectedPanel.SetVisible(false, 0.0f);
                    onSelectedPanel.SetVisible(true);
                }
            }

            // Raises OnSelected according to allowRepeatSelections, before the sound and effector
            // refresh.
            IsSelected = doSelect;

            if (doSelect)
            {
                if (AudioController != null)
                {
                    AudioClip audioClip = (useDefaultAudioIfNull && (selectedAudio == null)) ?
                        AudioController.DefaultButtonSelectedClip : selectedAudio;
                    AudioController.Play(audioClip, 1.0f, false, AudioController.MixerGroup.UI);
                }
            }

            UpdateTextEffectors();
        }

        /// <summary>
        /// Temporarily clears the selected clip and the default fallback to silence the sound, then
        /// restores both. A single-bool call such as Select(true) resolves to the virtual overload,
        /// not this one.
        /// </summary>
        public void Select(bool playSFX, bool doSelect = true)
        {
            AudioClip audio = selectedAudio;
            bool useDefaultAudio = useDefaultAudioIfNull;
            if (!playSFX)
            {
                selectedAudio = null;
                useDefaultAudioIfNull = false;
            }
            Select(doSelect);
            selectedAudio = audio;
            useDefaultAudioIfNull = useDefaultAudio;
        }

        /// <summary>
        /// Raises OnAlternateSelect without changing highlight or selection state; a right click
        /// reaches here.
        /// </summary>
        public virtual void AlternateSelect()
        {
            OnAlternateSelect();
        }

        public void SetAllowRepeatSelections(bool doAllow)
        {
            allowRepeatSelections = doAllow;
        }

        /// <summary>
        /// The action name is always stored, but subscribing and the immediate icon refresh happen
        /// only when the listener changes. Passing the same listener with a new action name updates
        /// the icon only on the next scheme change. Passing null unsubscribes and leaves the icon
        /// as it is.
        /// </summary>
        public void ConfigureInputIcon(GameInputListener inputListener, string inputActionName)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.inputActionName = inputActionName;
            // Don't re-configure if same input listener
            if (this.inputListener != inputListener)
            {
                if (this.inputListener != null)
                {
                    this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                }
                this.inputListener = inputListener;
                if (this.inputListener != null)
                {
                    this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                    OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
                }
            }
        }

        public void SetText(string text)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (buttonText != null)
            {
                buttonText.text = text;
            }
        }

        /// <summary>
        /// Cancels a running drain so a new hold takes over from the partial fill.
        /// </summary>
        public void StartFillToSelect()
        {
            if (!isInitialized)
            {
                Init();
            }

            // overrides stopping
            if (stopFillCoroutine != null)
            {
                StopCoroutine(stopFillCoroutine);
                stopFillCoroutine = null;
            }

            // StartCoroutine needs an active object. The null-handle check prevents a second fill,
            // and because the handle stays set after the fill completes, StopFillToSelect must run
            // before another fill can start.
            if ((this.gameObject.activeInHierarchy) && (IsSelectable) && (startFillCoroutine == null))
            {
                startFillCoroutine = StartCoroutine(DoFillToSelect());

                if (AudioController != null)
                {
                    if (string.IsNullOrEmpty(holdToSelectAudioID))
                    {
                        AudioClip audioClip = (useDefaultAudioIfNull && (holdToSelectAudio == null)) ?
                            AudioController.DefaultButtonHoldToSelectClip : holdToSelectAudio;
                        holdToSelectAudioID = AudioController.Play(audioClip, 1.0f, false, AudioController.MixerGroup.UI);
                    }
                }
            }
        }

        /// <summary>
        /// Ends a hold: a running fill is cancelled and drained over 0.2 seconds; otherwise the
        /// fill resets at once. The hold sound then fades out over 0.1 seconds.
        /// </summary>
        public void StopFillToSelect()
        {
            if (!isInitialized)
            {
                Init();
            }

            bool stoppedFilling = false;
            if (startFillCoroutine != null)
            {
                StopCoroutine(startFillCoroutine);
                startFillCoroutine = null;
                stoppedFilling = true;
            }

            // Drains only when a fill was actually cancelled and the object can run coroutines; an
            // inactive object or a call with no fill running zeroes the image immediately.
            if ((this.gameObject.activeInHierarchy) && (stopFillCoroutine == null) && (stoppedFilling))
            {
                stopFillCoroutine = StartCoroutine(DoStopFillToSelect());
            }
            else if (!this.gameObject.activeInHierarchy || (!stoppedFilling))
            {
                if (fillImage != null)
                {
                    fillImage.fillAmount = 0.0f;
                }
            }

            if (AudioController != null)
            {
                if (!string.IsNullOrEmpty(holdToSelectAudioID))
                {
                    AudioController.Stop(holdToSelectAudioID, 0.1f);
                    holdToSelectAudioID = string.Empty;
                }
            }

        }

        #endregion

        #region Private API

        /// <summary>
        /// At most one effector is enabled, by priority: disabled, then selected, then highlighted.
        /// If none applies, all are off.
        /// </summary>
        private void UpdateTextEffectors()
        {
            if (!IsEnabled)
            {
                if (highlightedTextEffector != null)
                {
                    highlightedTextEffector.SetEnabled(false);
                }
                if (selectedTextEffector != null)
                {
                    selectedTextEffector.SetEnabled(false);
                }
                if (disabledTextEffector != null)
                {
                    disabledTextEffector.SetEnabled(true);
                }
            }
            else if (IsSelected)
            {
                if (highlightedTextEffector != null)
                {
                    highlightedTextEffector.SetEnabled(false);
                }
                if (disabledTextEffector != null)
                {
                    disabledTextEffector.SetEnabled(false);
                }
                if (selectedTextEffector != null)
                {
                    selectedTextEffector.SetEnabled(true);
                }
            }
            else if (IsHighlighted)
            {
                if (selectedTextEffector != null)
                {
                    selectedTextEffector.SetEnabled(false);
                }
                if (disabledTextEffector != null)
                {
                    disabledTextEffector.SetEnabled(false);
                }
                if (highlightedTextEffector != null)
                {
                    highlightedTextEffector.SetEnabled(true);
                }
            }
            else
            {
                if (highlightedTextEffector != null)
                {
                    highlightedTextEffector.SetEnabled(false);
                }
                if (selectedTextEffector != null)
                {
                    selectedTextEffector.SetEnabled(false);
                }
                if (disabledTextEffector != null)
                {
                    disabledTextEffector.SetEnabled(false);
                }
            }
        }

        /// <summary>
        /// The fill is linear in Time.time. With FillToSelectTime 1.0, a frame 0.25 seconds in sets
        /// fillAmount to 0.25. A non-positive time is written back as 0.1.
        /// </summary>
        private IEnumerator DoFillToSelect()
        {
            if (FillToSelectTime <= 0.0f)
            {
                FillToSelectTime = 0.1f;
            }

            float fillStartTime = Time.time;
            while ((Time.time - fillStartTime) < FillToSelectTime)
            {
                if (fillImage != null)
                {
                    fillImage.fillAmount = (Time.time - fillStartTime) / FillToSelectTime;
                }
                yield return null;
            }
            // Snaps to full, because the last frame inside the loop is below 1. Select(true) still
            // applies the selectable and toggle checks.
            if (fillImage != null)
            {
                fillImage.fillAmount = 1.0f;
            }

            Select(true);
        }

        /// <summary>
        /// Each frame multiplies the current fill by a factor that falls linearly from 1 to 0 over
        /// 0.2 seconds, so the drain compounds. For example, at 0.1 seconds the fill is scaled by
        /// 0.5 on top of earlier scalings.
        /// </summary>
        private IEnumerator DoStopFillToSelect()
        {
            float fillStartTime = Time.time;
            float factor = 1;
            while (factor > 0)
            {
                factor = 1 - (Time.time - fillStartTime) / 0.2f;
                if (fillImage != null)
                    fillImage.fillAmount *= factor;
                yield return null;
            }

            // The loop ends once the factor reaches zero or below, and this snap leaves the fill
            // exactly at 0.
            if (fillImage != null)
            {
                fillImage.fillAmount = 0.0f;
            }
        }

        /// <summary>
        /// Shows the icon only when there is a listener, a non-empty action name, a scheme not in
        /// disableIconSchemes and a sprite for the action; in every other case the icon and its
        /// root are hidden.
        /// </summary>
        private void OnInputSchemeChanged(GameInputScheme inputScheme)
        {
            if (inputIcon == null)
            {
                return;
            }

            if ((inputListener != null) && !string.IsNullOrEmpty(inputActionName) && !disableIconSchemes.Contains(inputScheme))
            {
                inputIcon.sprite = inputListener.GetPlatformSpriteForInputAction(inputActionName, false);
                if (inputIcon.sprite != null)
                {
                    inputIcon.gameObject.SetActive(true);
                    if (inputIconRoot != null)
                    {
                        inputIconRoot.SetActive(true);
                    }
                    return;
                }
            }
            inputIcon.gameObject.SetActive(false);
            if (inputIconRoot != null)
            {
                inputIconRoot.SetActive(false);
            }
        }

        /// <summary>
        /// The hover flag is set even when mouse events are ignored, so IsHoveredByMouse reflects
        /// the pointer regardless of acceptStandardMouseEvents.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Cursor.visible && (acceptStandardMouseEvents))
            {
                Highlight(true);
            }
            isHoveredByMouse = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Cursor.visible && (acceptStandardMouseEvents))
            {
                Highlight(false);
            }
            isHoveredByMouse = false;
        }

        /// <summary>
        /// Left click selects and right click raises the alternate action; other buttons, a hidden
        /// cursor or disabled mouse events do nothing.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (Cursor.visible && (acceptStandardMouseEvents))
            {
                switch (eventData.button)
                {
                    case PointerEventData.InputButton.Left:
                        Select(true);
                        return;
                    case PointerEventData.InputButton.Right:
                        AlternateSelect();
                        return;
                }
            }
        }

        #endregion
    }
}
