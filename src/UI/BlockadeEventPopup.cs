/*
 * Drives a door blockade prompt made of two sub-panels. The blockade panel holds a breach button
 * and a tactics button. The tactics panel lists event options as tactic buttons, with a title,
 * description and unavailable marker for the highlighted one. SetEventStage must be called before
 * ShowBlockadeUI or ShowTacticsUI, which do nothing while no stage is set. Button selections leave
 * as OnBreachButtonSelected and OnTacticsButtonSelected for the owner to handle. Scheme changes
 * from either the map or the event input listener refresh the input icons and the mouse back
 * buttons.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class BlockadeEventPopup : AnimatingPanel
    {
        [Header("Blockade UI")]
        [SerializeField] private AnimatingPanel blockadeUIRoot = null;
        [SerializeField] private NavigableButton breachButton = null;
        [SerializeField] private Image breachButtonInputIcon = null;
        [SerializeField] private NavigableButton tacticsButton = null;
        [SerializeField] private Image tacticsButtonInputIcon = null;

        [Header("Tactics UI")]
        [SerializeField] private AnimatingPanel tacticsUIRoot = null;
        [SerializeField] private TextMeshProUGUI titleText = null;
        [SerializeField] private TextMeshProUGUI descriptionText = null;
        [SerializeField] private GameObject unavailableIndicator = null;
        [SerializeField] private Image inputIcon = null;
        [SerializeField] private NavigableButtonGroup buttonGroup = null;
        [SerializeField] private List<BlockadeEventPopupTacticButton> tacticButtons = null;

        [Header("Mouse")]
        [SerializeField] private NavigableButton blockadeMouseBackButton = null;
        [SerializeField] private NavigableButton tacticsMouseBackButton = null;

        /// <summary>
        /// Raised with the button's selected state, so subscribers see deselection as well as
        /// selection.
        /// </summary>
        public event Action<bool> OnBreachButtonSelected = a => { };
        public event Action<bool> OnTacticsButtonSelected = a => { };

        public Engine.EventStage EventStage { get; private set; } = null;
        public NavigableButtonGroup ButtonGroup => buttonGroup;
        public NavigableButton TacticsMouseBackButton => tacticsMouseBackButton;
        public NavigableButton BlockadeMouseBackButton => blockadeMouseBackButton;

        protected override void Init()
        {
            // Both listeners feed the same handler, so a scheme change reported by either one
            // refreshes the icons and back buttons.
            MapController.InputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;
            EventController.InputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;

            buttonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;

            breachButton.OnSelected += BreachButton_OnSelected;
            tacticsButton.OnSelected += TacticsButton_OnSelected;

            base.Init();
        }

        public void SetEventStage(Engine.EventStage eventStage)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.EventStage = eventStage;

            // Clearing every tactic button stops options from a previous stage from lingering
            // until ShowTacticsUI fills them again.
            foreach (var button in tacticButtons)
            {
                button.Configure(null);
            }
        }

        public void SetStartingView()
        {
            blockadeUIRoot.SetVisible(false, 0);
            tacticsUIRoot.SetVisible(false, 0);

            // Runs the scheme handler at once with the map listener's current scheme, so the icons
            // are right before any change event arrives.
            InputListener_OnInputSchemeChanged(MapController.InputListener.CurrentInputScheme);
        }

        public void ToggleTacticsButton(bool toggle)
        {
            tacticsButton.gameObject.SetActive(toggle);
        }

        public void ShowBlockadeUI(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (EventStage == null)
            {
                return;
            }

            this.blockadeUIRoot.SetVisible(doShow);

            // The breach and tactics icons are refreshed on every call, whether showing or hiding.
            this.UpdateBreachInputIcons(MapController.InputListener.CurrentInputScheme);
        }

        public void ShowTacticsUI(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (EventStage == null)
            {
                return;
            }

            this.tacticsUIRoot.SetVisible(doShow);

            if (doShow)
            {
                int counter = 0;
                // Tactic options start at index 2 of EventOptions; the options at indices 0 and 1
                // are never listed as tactics. Example: with 5 options, options 2, 3 and 4 fill
                // buttons 0, 1 and 2 in order, and each is disabled when its option is not
                // selectable.
                for (int i = 2, count = EventStage.EventOptions.Count; i < count; i++)
                {
                    // Stops filling once every tactic button is used, so extra options are simply
                    // not shown.
                    if (counter >= tacticButtons.Count)
                    {
                        // This would mean there are more event options than event buttons which we don't expect to ever happen
                        break;
                    }

                    var e = EventStage.EventOptions[i];
                    tacticButtons[counter].Configure(e);
                    tacticButtons[counter].SetEnabled(e.IsSelectable);
                    counter++;
                }

                // The below loop shouldn't happen unless there aren't enough event options to fill all of the tactic buttons
                for (int i = EventStage.EventOptions.Count - 2, count = tacticButtons.Count; i < count; i++)
                {
                    // With fewer than 2 options the start index is negative, and clamping it to 0
                    // clears every button; for example, 1 option gives -1, which becomes 0.
                    if (i < 0)
                    {
                        // This would mean we aren't properly exiting the loop before counter goes over our event option count
                        i = 0;
                    }

                    tacticButtons[i].Configure(null);
                    tacticButtons[i].SetEnabled(false);
                }

                // Refreshed after configuring, so the icon and text match whichever button is
                // already highlighted.
                UpdateTacticsInputIcon();
                UpdateTacticsText();
            }
        }

        public void SelectBreachButton()
        {
            breachButton.Select(true);
        }

        private void TacticsButton_OnSelected(NavigableButton button, bool isSelected)
        {
            OnTacticsButtonSelected(isSelected);
        }

        private void BreachButton_OnSelected(NavigableButton button, bool isSelected)
        {
            OnBreachButtonSelected(isSelected);
        }

        private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton oldHighlight, NavigableButton newHighlight)
        {
            // Every highlight change, including a change to no highlight, refreshes the icon and
            // the description.
            UpdateTacticsInputIcon();
            UpdateTacticsText();
        }

        private void InputListener_OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
        {
            // This toggles the Image component, while UpdateTacticsInputIcon toggles its
            // GameObject; the icon is visible only when both are on, so it never shows under
            // keyboard and mouse.
            inputIcon.enabled = inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse;
            UpdateBreachInputIcons(inputScheme);
            UpdateTacticsInputIcon();
            this.tacticsMouseBackButton.SetVisible(inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);
            // The tactics back button follows the scheme, but this handler always hides the
            // blockade back button.
            this.blockadeMouseBackButton.SetVisible(false);
        }

        private void UpdateBreachInputIcons(ControllerSupport.GameInputScheme inputScheme)
        {
            // Under keyboard and mouse, both buttons show the UIConfirm sprite. Under any other
            // scheme, the tactics button shows the ViewTactics sprite instead.
            if (inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
            {
                breachButtonInputIcon.sprite = this.MapController.InputListener.GetPlatformSpriteForInputAction(ControllerSupport.CustomActionInput.UIConfirm.ToString(), false);
                tacticsButtonInputIcon.sprite = this.MapController.InputListener.GetPlatformSpriteForInputAction(ControllerSupport.CustomActionInput.UIConfirm.ToString(), false);
            }
            else
            {
                breachButtonInputIcon.sprite = this.MapController.InputListener.GetPlatformSpriteForInputAction(ControllerSupport.CustomActionInput.UIConfirm.ToString(), false);
                tacticsButtonInputIcon.sprite = this.MapController.InputListener.GetPlatformSpriteForInputAction(ControllerSupport.CustomActionInput.ViewTactics.ToString(), false);
            }
        }

        private void UpdateTacticsInputIcon()
        {
            // When a button is highlighted, the icon appears only if that button is enabled, and
            // it shows the confirm sprite. With nothing highlighted, the icon is always active: it
            // shows the navigation sprite for controllers and the confirm sprite for keyboard and
            // mouse.
            if (this.buttonGroup.HighlightedButton != null)
            {
                this.inputIcon.gameObject.SetActive(this.buttonGroup.HighlightedButton.IsEnabled);
                this.inputIcon.sprite = this.EventController.InputListener.GetPlatformSpriteForInputAction(ControllerSupport.CustomActionInput.UIConfirm.ToString(), false);
            }
            else
            {
                this.inputIcon.gameObject.SetActive(true);
                if (this.EventController.InputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    this.inputIcon.sprite = this.EventController.InputListener.GetPlatformSpriteForBasicNavigation(false);
                }
                else
                {
                    this.inputIcon.sprite = this.EventController.InputListener.GetPlatformSpriteForInputAction(ControllerSupport.CustomActionInput.UIConfirm.ToString(), false);
                }
            }
        }

        private void UpdateTacticsText()
        {
            // The marker is hidden at the start of every call, so it shows only for a highlighted
            // tactic button that is both non-empty and disabled.
            unavailableIndicator.SetActive(false);
            if (this.buttonGroup.HighlightedButton != null)
            {
                var tacticButton = this.buttonGroup.HighlightedButton as BlockadeEventPopupTacticButton;

                // If the highlighted button is not a tactic button, the title and description keep
                // their previous text.
                if (tacticButton != null)
                {
                    if (!tacticButton.IsEmpty)
                    {
                        unavailableIndicator.SetActive(!buttonGroup.HighlightedButton.IsEnabled);
                        // The title is the localised name of the button's resource type, and the
                        // description is the option text of its event option.
                        this.titleText.text = tacticButton.ResourceType.GetLocalizedName(Game);
                        this.descriptionText.text = tacticButton.EventOption.GetOptionText();
                    }
                    else
                    {
                        // An empty tactic button shows the unknown-tactic title and description.
                        this.titleText.text = Game.GetUIString("mapDoorTacticsUnknownTacticTitle");
                        this.descriptionText.text = Game.GetUIString("mapDoorTacticsUnknownTacticDescription");
                    }
                }
            }
            else
            {
                // With nothing highlighted, the title is still the unknown-tactic one but the
                // description uses a separate no-highlight string.
                this.titleText.text = Game.GetUIString("mapDoorTacticsUnknownTacticTitle");
                this.descriptionText.text = Game.GetUIString("mapDoorTacticsDescriptionNoHighlight");
            }
        }
    }
}
