/*
 * Drives the graphics options panel. It builds dropdown lists of display modes and screen
 * resolutions, labels two header buttons with the current mode and resolution, maps integer
 * settings onto slider fill positions, and hides rows that don't apply to the platform or pause
 * context. Init, which several public methods run first when isInitialized is false, clones button
 * templates for each choice and records in two dictionaries which mode or resolution each clone
 * stands for. Selecting a header button opens its dropdown. Selecting an entry raises
 * OnDisplayModeButtonSelected or OnResolutionButtonSelected with the mapped value and then closes
 * both dropdowns; applying the value is left to the events' subscribers.
 */
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    public class GraphicsOptionsController : AnimatingPanel
    {
        [Header("Graphics Options")]
        [SerializeField]
        private GameObject confirmButtonContainer;
        [SerializeField]
        private NavigableButton confirmButton;
        /// <summary>
        /// Called when the confirm button is selected.
        /// </summary>
        public event System.Action OnConfirmButtonSelected = delegate () { };

        [Header("DisplayMode")]
        [SerializeField]
        private GameObject displayModeRoot;
        [SerializeField]
        private NavigableButton currentDisplayModeButton;
        [SerializeField]
        private NavigableButton displayModeButtonTemplate;
        [SerializeField]
        private AnimatingPanel displayModeDropdown;
        /// <summary>
        /// Maps each display-mode entry (the template plus its three clones) to the FullScreenMode
        /// it stands for. Init fills it, and DisplayModeButton_OnSelected uses it both to look up
        /// the value and to ignore buttons it doesn't hold.
        /// </summary>
        private Dictionary<NavigableButton, FullScreenMode> displayModeButtons = new Dictionary<NavigableButton, FullScreenMode>();
        /// <summary>
        /// Called when one of the display mode buttons is selected.
        /// </summary>
        public event System.Action<FullScreenMode> OnDisplayModeButtonSelected = delegate (FullScreenMode value) { };

        [Header("Resolution")]
        [SerializeField]
        private GameObject resolutionRoot;
        [SerializeField]
        private NavigableButton currentResolutionButton;
        [SerializeField]
        private NavigableButton resolutionButtonTemplate;
        [SerializeField]
        private AnimatingPanel resolutionDropdown;
        /// <summary>
        /// Maps each resolution clone to the Resolution it was built from. The hidden template is
        /// never added, so selecting it raises nothing.
        /// </summary>
        private Dictionary<NavigableButton, Resolution> resolutionButtons = new Dictionary<NavigableButton, Resolution>();
        /// <summary>
        /// Called when one of the resolution buttons is selected.
        /// </summary>
        public event System.Action<Resolution> OnResolutionButtonSelected = delegate (Resolution value) { };

        [Header("Framerate")]
        [SerializeField]
        private GameObject vsyncRoot;
        [SerializeField]
        private NavigableSliderBar vsyncSlider;
        [SerializeField]
        private GameObject targetFramerateRoot;
        [SerializeField]
        private NavigableSliderBar targetFramerateSlider;

        [Header("Screen Shake")]
        [SerializeField]
        private NavigableSliderBar screenShakeSlider;

        [Header("Shadows")]
        [SerializeField]
        private GameObject shadowsRoot;
        [SerializeField]
        private NavigableButton toggleShadowsToggle;

        [Header("Post Processing")]
        [SerializeField]
        private GameObject postProcessingRoot;
        [SerializeField]
        private NavigableButton togglePostProcessingToggle;

        [Header("Fast Forward")]
        [SerializeField]
        private NavigableButton toggleFastForwardEffectToggle;

        [Header("Run in Background")]
        [SerializeField]
        private GameObject runInBackgroundRoot;
        [SerializeField]
        private NavigableButton runInBackgroundToggle;

        [Header("Show Letterbox Art")]
        [SerializeField]
        private GameObject showLetterboxArtRoot;
        [SerializeField]
        private NavigableButton showLetterboxArtToggle;

        [Header("Button Groups")]
        [SerializeField]
        private NavigableButtonGroup displaySettingsButtonGroup;
        [SerializeField]
        private NavigableButtonGroup resolutionDropdownGroup;
        [SerializeField]
        private NavigableButtonGroup displayModeDropdownGroup;

        public GameObject ConfirmButtonContainer => confirmButtonContainer;

        public NavigableButton CurrentDisplayModeButton => currentDisplayModeButton;
        public NavigableButton CurrentResolutionButton => currentResolutionButton;

        public GameObject VsyncRoot => vsyncRoot;
        public GameObject TargetFramerateRoot => targetFramerateRoot;
        public NavigableSliderBar VsyncSlider => vsyncSlider;
        public NavigableSliderBar TargetFramerateSlider => targetFramerateSlider;

        public NavigableSliderBar ScreenShakeSlider => screenShakeSlider;

        public NavigableButton ToggleShadowsToggle => toggleShadowsToggle;

        public NavigableButton TogglePostProcessingToggle => togglePostProcessingToggle;

        public NavigableButton ToggleFastForwardEffectToggle => toggleFastForwardEffectToggle;

        public NavigableButton RunInBackgroundToggle => runInBackgroundToggle;

        public NavigableButton ShowLetterboxArtToggle => showLetterboxArtToggle;

        public NavigableButtonGroup DisplaySettingsButtonGroup => displaySettingsButtonGroup;
        public NavigableButtonGroup DisplayModeDropdownGroup => displayModeDropdownGroup;
        public NavigableButtonGroup ResolutionDropdownGroup => resolutionDropdownGroup;

        /// <summary>
        /// RefreshScreenModeAndResolutionView sets these two from the screen, or other code sets
        /// them and then calls that method with useScreenValues false. Either way, they are what
        /// the header buttons display.
        /// </summary>
        public FullScreenMode CurrentFullScreenMode { get; set; }
        public Resolution CurrentResolution { get; set; }
        /// <summary>
        /// True while either dropdown list is open. CloseActiveDropdownAndNavigateToRoot and
        /// NavigateDropdownTowards check the same two panels, display mode first.
        /// </summary>
        public bool IsADropDownVisible => displayModeDropdown.IsVisible || resolutionDropdown.IsVisible;

        /// <summary>
        /// Must run only once. A second run would create three more display-mode clones and another
        /// full set of resolution clones, and would subscribe the handlers again. The guarded
        /// public methods call it only while isInitialized is false.
        /// </summary>
        protected override void Init()
        {
            confirmButton.OnSelected += OnConfirmSelected;

            currentDisplayModeButton.OnSelected += CurrentDisplayModeButton_OnSelected;
            currentResolutionButton.OnSelected += CurrentResolutionButton_OnSelected;

            confirmButtonContainer.SetActive(false);

            // The localisation key is a fixed prefix plus the enum name, for example
            // graphicsOptionsDisplayMode followed by ExclusiveFullScreen.
            // RefreshScreenModeAndResolutionView builds the header label the same way, so entries
            // and header share keys.
            displayModeButtonTemplate.SetText(this.GameController.GetUIString(
                "graphicsOptionsDisplayMode" + FullScreenMode.ExclusiveFullScreen.ToString()));
            displayModeButtonTemplate.OnSelected += DisplayModeButton_OnSelected;
            // The template itself becomes the first entry, for exclusive full screen, and stays
            // visible, unlike the resolution template.
            displayModeButtons[displayModeButtonTemplate] = FullScreenMode.ExclusiveFullScreen;

            // Each clone is parented next to the template, so the entries sit in one layout in
            // creation order: exclusive full screen, full-screen window, maximized window,
            // windowed. Text, handler and dictionary entry are set on each clone explicitly, not
            // taken from the template.
            NavigableButton clone = GameObject.Instantiate(displayModeButtonTemplate, displayModeButtonTemplate.transform.parent);

            clone.SetText(this.GameController.GetUIString(
                "graphicsOptionsDisplayMode" + FullScreenMode.FullScreenWindow.ToString()));
            clone.OnSelected += DisplayModeButton_OnSelected;
            displayModeButtons[clone] = FullScreenMode.FullScreenWindow;

            clone = GameObject.Instantiate(displayModeButtonTemplate, displayModeButtonTemplate.transform.parent);

            clone.SetText(this.GameController.GetUIString(
                "graphicsOptionsDisplayMode" + FullScreenMode.MaximizedWindow.ToString()));
            clone.OnSelected += DisplayModeButton_OnSelected;
            displayModeButtons[clone] = FullScreenMode.MaximizedWindow;

            clone = GameObject.Instantiate(displayModeButtonTemplate, displayModeButtonTemplate.transform.parent);

            clone.SetText(this.GameController.GetUIString(
                "graphicsOptionsDisplayMode" + FullScreenMode.Windowed.ToString()));
            clone.OnSelected += DisplayModeButton_OnSelected;
            displayModeButtons[clone] = FullScreenMode.Windowed;

            // Called only after all four entries exist under the shared parent, so the group's
            // rebuilt list includes the clones.
            displayModeDropdownGroup.RefreshButtonList();

            // The resolution template is only a prototype: it is hidden, never mapped, and each
            // clone is made visible on its own.
            resolutionButtonTemplate.SetVisible(false);
            Resolution[] resolutions = Screen.resolutions;
            foreach (Resolution resolution in resolutions)
            {
                // Modes narrower than 1280 pixels get no button: 1024x768 is skipped, while
                // 1280x720 and 1920x1080 are listed. Entries of the same size that differ in other
                // fields still get separate buttons, because the dictionary is keyed by button,
                // not by resolution.
                if (resolution.width >= 1280)
                {
                    clone = GameObject.Instantiate(resolutionButtonTemplate, resolutionButtonTemplate.transform.parent);

                    clone.SetText(resolution.ToString());
                    clone.SetVisible(true);

                    clone.OnSelected += ResolutionButton_OnSelected;
                    resolutionButtons[clone] = resolution;
                }
            }

            // Rebuilt after the loop so the group sees every clone. If no listed mode is wide
            // enough, the dropdown holds only the hidden template.
            resolutionDropdownGroup.RefreshButtonList();

            // Runs last, after the subscriptions, clones and both group rebuilds.
            base.Init();
        }

        public void EnablePCOnlyControls(bool isPC, GameMenuController.PauseContext pauseContext)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Display-mode and resolution rows need both PC and the title-screen pause context.
            // The vsync, framerate, run-in-background and letterbox rows need only PC.
            displayModeRoot.SetActive(isPC && pauseContext == GameMenuController.PauseContext.TitleScreen);
            resolutionRoot.SetActive(isPC && pauseContext == GameMenuController.PauseContext.TitleScreen);
            vsyncRoot.SetActive(isPC);
            targetFramerateRoot.SetActive(isPC);
            runInBackgroundRoot.SetActive(isPC);
            showLetterboxArtRoot.SetActive(isPC);
        }

        public void DisableNonSwitchControls(bool isSwitch)
        {
            // The shadows and post-processing rows show everywhere except when isSwitch is true.
            shadowsRoot.SetActive(!isSwitch);
            postProcessingRoot.SetActive(!isSwitch);
        }

        public void RefreshScreenModeAndResolutionView(bool useScreenValues = true)
        {
            if (!isInitialized)
            {
                Init();
            }

            // With useScreenValues false, the screen is not read: the stored CurrentFullScreenMode
            // and CurrentResolution are only written to the labels.
            if (useScreenValues)
            {

                this.CurrentFullScreenMode = Screen.fullScreenMode;

                // In windowed mode the window's own width and height are looked up in
                // Screen.resolutions, because Screen.currentResolution there reports the display's
                // mode rather than the window size.
                if (this.CurrentFullScreenMode == FullScreenMode.Windowed)
                {
                    Resolution correctResolution = new Resolution();

                    // The first listed entry whose size equals the window's wins; later entries of
                    // the same size are not examined.
                    foreach (Resolution r in Screen.resolutions)
                    {
                        if (r.width == Screen.width && r.height == Screen.height)
                        {
                            correctResolution = r;
                            break;
                        }
                    }

                    // A default Resolution has height 0, so zero means no listed mode matched the
                    // window size. For example, a window dragged to 1500x900 when no such mode
                    // exists falls back to the display's current resolution.
                    if (correctResolution.height != 0)
                    {
                        // The matched entry keeps the window's width and height but takes the
                        // refresh rate of the current display mode, rather than whatever rate the
                        // first matching entry happened to carry.
                        correctResolution.refreshRate = Screen.currentResolution.refreshRate;
                        this.CurrentResolution = correctResolution;
                    }
                    else
                    {
                        this.CurrentResolution = Screen.currentResolution;
                    }
                }
                else
                {
                    this.CurrentResolution = Screen.currentResolution;
                }
            }
            
            // The label is built from the same key prefix plus enum name as the dropdown entries
            // in Init.
            currentDisplayModeButton.SetText(this.GameController.GetUIString(
                "graphicsOptionsDisplayMode" + this.CurrentFullScreenMode.ToString()));
            currentResolutionButton.SetText(this.CurrentResolution.ToString());
        }

        public void CloseAllDropdowns()
        {
            if (!isInitialized)
            {
                Init();
            }

            // The header buttons' OnSelected handlers tie each dropdown's visibility to the
            // button's selection, so deselecting both is how this closes both lists.
            currentDisplayModeButton.Select(false);
            currentResolutionButton.Select(false);
        }

        /// <summary>
        /// Closes at most one dropdown, checking display mode first, and highlights that dropdown's
        /// header button. Does nothing when neither list is open.
        /// </summary>
        public void CloseActiveDropdownAndNavigateToRoot()
        {
            if (displayModeDropdown.IsVisible)
            {
                displayModeDropdown.SetVisible(false);
                this.currentDisplayModeButton.Highlight();
            }
            else if (resolutionDropdown.IsVisible)
            {
                resolutionDropdown.SetVisible(false);
                this.currentResolutionButton.Highlight();
            }
        }

        /// <summary>
        /// Passes the direction to whichever dropdown group is visible, with display mode taking
        /// precedence. Input is dropped when neither list is open.
        /// </summary>
        public void NavigateDropdownTowards(Vector2 input)
        {
            if(displayModeDropdown.IsVisible)
            {
                displayModeDropdownGroup.NavigateTowards(input);
            }
            else if(resolutionDropdown.IsVisible)
            {
                resolutionDropdownGroup.NavigateTowards(input);
            }
        }

        public void SetScreenShakeFillBar(float normalizedValue)
        {
            if (!isInitialized)
            {
                Init();
            }

            // The value goes to the slider unchanged, so callers pass it already in the 0 to 1
            // range.
            screenShakeSlider.SetSliderNormalizedValue(normalizedValue);
        }

        public void SetVsyncFillBar(int value)
        {
            if (!isInitialized)
            {
                Init();
            }

            float normalizedValue = 0.0f;

            // Three-stop slider: 0 maps to the left end, 1 to the right end and 2 to the middle
            // (0.5). Any other value keeps the initial 0.
            switch (value)
            {
                case 0:
                    normalizedValue = 0.0f;
                    break;
                case 1:
                    normalizedValue = 1.0f;
                    break;
                case 2:
                    normalizedValue = 0.5f;
                    break;
            }

            vsyncSlider.SetSliderNormalizedValue(normalizedValue);

        }

        public void SetTargetFramerateFillBar(int value)
        {
            if (!isInitialized)
            {
                Init();
            }

            float normalizedValue;

            // Six known rates sit a sixth apart: 30 is 0, 60 is 1/6, 120 is 2/6, 144 is 3/6 (0.5),
            // 165 is 4/6 and 200 is 5/6. Any other value, such as 240 or -1, falls to default and
            // fills the slider completely.
            switch (value)
            {
                case 30:
                    normalizedValue = 0.0f;
                    break;
                case 60:
                    normalizedValue = 1.0f / 6.0f;
                    break;
                case 120:
                    normalizedValue = 2.0f / 6.0f;
                    break;
                case 144:
                    normalizedValue = 3.0f / 6.0f;
                    break;
                case 165:
                    normalizedValue = 4.0f / 6.0f;
                    break;
                case 200:
                    normalizedValue = 5.0f / 6.0f;
                    break;
                default:
                    normalizedValue = 1.0f;
                    break;
            }

            targetFramerateSlider.SetSliderNormalizedValue(normalizedValue);
        }

        public void SetInputListener(GameInputListener inputListener)
        {
            if (!isInitialized)
            {
                Init();
            }

            // The main group and both dropdown groups share one listener, so dropdown navigation
            // gets input from the same source.
            displaySettingsButtonGroup.SetInputListener(inputListener);
            resolutionDropdownGroup.SetInputListener(inputListener);
            displayModeDropdownGroup.SetInputListener(inputListener);
        }

        private void OnConfirmSelected(NavigableButton button, bool isSelected)
        {
            // Deselection events are ignored. Subscribers to OnConfirmButtonSelected run before
            // the dropdowns close.
            if(isSelected)
            {
                this.OnConfirmButtonSelected();
                this.CloseAllDropdowns();
            }
        }

        private void CurrentResolutionButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // The resolution list's visibility follows the header button's selection state
            // directly: selected opens it, deselected closes it.
            resolutionDropdown.SetVisible(isSelected);
        }

        private void CurrentDisplayModeButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // Same pairing for the display-mode list and its header button.
            displayModeDropdown.SetVisible(isSelected);
        }

        private void DisplayModeButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // Acts only on selection of a button that Init mapped. Subscribers get the mode first,
            // then both dropdowns close.
            if (isSelected && displayModeButtons.ContainsKey(button))
            {
                this.OnDisplayModeButtonSelected(displayModeButtons[button]);
                this.CloseAllDropdowns();
            }
        }

        private void ResolutionButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // Same rule for resolution entries; the hidden, unmapped template never reaches the
            // event.
            if (isSelected && resolutionButtons.ContainsKey(button))
            {
                this.OnResolutionButtonSelected(resolutionButtons[button]);
                this.CloseAllDropdowns();
            }
        }
    }
}
