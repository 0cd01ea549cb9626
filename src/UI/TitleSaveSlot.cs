/*
 * Presents one save slot on the title screen: a main button, labels for play time, rebellion count
 * and last played time, and an options panel with delete, abandon-mission and tutorial buttons.
 * One of the two UpdateView methods fills the slot for either an in-progress game or an empty slot
 * and records which option buttons are active. Button events are forwarded, tagged with Index, to
 * the TitleSaveSlotPanel given by SetController, which calls ShowSlotOptions to open options only
 * for the highlighted slot. Each public method runs Init lazily so that handlers are attached
 * before use.
 */
using System;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class TitleSaveSlot : AnimatingPanel
    {
        [Header("Title Save Slot"), SerializeField] NavigableButton slotButton = null;
        [SerializeField] TextMeshProUGUI totalTimeText = null;
        [SerializeField] TextMeshProUGUI rebellionCountText = null;
        [SerializeField] TextMeshProUGUI lastPlayedTimeText = null;

        [Header("Slot Options"), SerializeField] AnimatingPanel optionsPanelRoot = null;
        [SerializeField] NavigableButton deleteButton = null;
        [SerializeField] NavigableButton abandonMissionButton = null;
        [SerializeField] NavigableButton tutorialButton = null;
        [SerializeField] AnimatingPanel slotOptionsActiveHighlight = null;
        
        TitleSaveSlotPanel controller;

        public int Index { get; private set; }
        /// <summary>
        /// A hidden tutorial toggle counts as on, so starting an in-progress game, whose toggle is
        /// hidden, passes true. When the toggle is visible, this follows its selection.
        /// </summary>
        public bool IsTutorialButtonOn { get { return !tutorialButton.IsVisible || tutorialButton.IsSelected; } }
        /// <summary>
        /// Unlike the tutorial toggle, a hidden abandon-mission toggle counts as off.
        /// </summary>
        public bool IsAbandonMissionButtonOn { get { return abandonMissionButton.IsVisible && abandonMissionButton.IsSelected; } }
        public DateTime LastPlayedTime { get; private set; }
        public NavigableButton SlotButton { get { return slotButton; } }
        public bool IsDeleteButtonActive { get; private set; }
        public bool IsAbandonMissionButtonActive { get; private set; }
        public bool IsTutorialButtonActive { get; private set; }

        /// <summary>
        /// Makes the tutorial toggle auto-select only the first time the options open with it
        /// active. Later openings keep whatever the player chose.
        /// </summary>
        bool isFirstTimeTutorialToggleWillShow = true;

        /// <summary>
        /// Hooks the button events and hides both option visuals instantly (duration 0) before the
        /// base initialization runs.
        /// </summary>
        protected override void Init()
        {
            deleteButton.OnSelected += DeleteButton_OnSelected;
            abandonMissionButton.OnSelected += AbandonMissionButton_OnSelected;
            slotButton.OnSelected += StartButton_OnSelected;
            slotButton.OnHighlighted += SlotButton_OnHighlighted;
            tutorialButton.OnSelected += TutorialButton_OnSelected;

            optionsPanelRoot.SetVisible(false, 0.0f);
            slotOptionsActiveHighlight.SetVisible(false, 0.0f);
            base.Init();
        }

        public void SetController(TitleSaveSlotPanel controller)
        {
            if (!isInitialized) Init();
            this.controller = controller;
        }

        public void UpdateViewForGameInProgress(int index, string buttonText, TimeSpan timePlayed, DateTime lastPlayed, int numberOfRebellions)
        {
            if (!isInitialized) Init();

            Index = index;

            LastPlayedTime = lastPlayed;

            IsDeleteButtonActive = true;
            IsAbandonMissionButtonActive = true;
            IsTutorialButtonActive = false;

            slotButton.SetText(buttonText);
            // The first placeholder gets total hours, Days * 24 + Hours. For example, a TimeSpan
            // of 1 day, 3 hours and 20 minutes fills the format with 27 and 20.
            totalTimeText.text = string.Format(GameController.GetUIString("titleScreenSaveSlotTotalTimeLabelFormat"), timePlayed.Days * 24 + timePlayed.Hours, timePlayed.Minutes);
            rebellionCountText.text = Tools.GetPooledStringFromInt(numberOfRebellions);
            lastPlayedTimeText.text = lastPlayed.ToString();
            deleteButton.SetVisible(IsDeleteButtonActive);
            abandonMissionButton.SetVisible(IsAbandonMissionButtonActive);
            tutorialButton.SetVisible(IsTutorialButtonActive);
        }

        public void UpdateViewForNewGame(int index, string buttonText, bool hasCompletedTutorial)
        {
            if (!isInitialized) Init();

            Index = index;

            IsDeleteButtonActive = false;
            IsAbandonMissionButtonActive = false;
            // An empty slot offers the tutorial toggle only after the tutorial has been completed,
            // and it never offers delete or abandon.
            IsTutorialButtonActive = hasCompletedTutorial;
            TimeSpan playTime = TimeSpan.Zero;

            slotButton.SetText(buttonText);
            // Because playTime is zero, this always renders as "0h 0m".
            totalTimeText.text = string.Format("{0}h {1}m", playTime.Days / 24f + playTime.Hours, playTime.Minutes);
            rebellionCountText.text = Tools.GetPooledStringFromInt(0);
            lastPlayedTimeText.text = string.Empty;
            deleteButton.SetVisible(IsDeleteButtonActive);
            abandonMissionButton.SetVisible(IsAbandonMissionButtonActive);
            tutorialButton.SetVisible(IsTutorialButtonActive);
        }

        public void ShowSlotOptions(bool doShow)
        {
            if (!isInitialized) Init();
            // Options open only when requested and at least one option button is active, so an
            // empty slot without a completed tutorial never shows an empty panel.
            bool showOptions = doShow && (IsDeleteButtonActive || IsAbandonMissionButtonActive || IsTutorialButtonActive);
            optionsPanelRoot.SetVisible(showOptions);
            slotOptionsActiveHighlight.SetVisible(showOptions);
            if(showOptions && IsTutorialButtonActive && isFirstTimeTutorialToggleWillShow)
            {
                tutorialButton.Select(true);
                isFirstTimeTutorialToggleWillShow = false;
            }
        }

        void StartButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if(isSelected && controller != null)
            {
                controller.BeginGameInSlot(Index, IsTutorialButtonOn, IsAbandonMissionButtonOn);
            }
        }

        void SlotButton_OnHighlighted(NavigableButton button, bool isHighlighted)
        {
            if (isHighlighted && controller != null)
            {
                controller.ShowOnlyOneSlotOptionPanel(Index);
            }
        }

        void DeleteButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected && controller != null)
            {
                // Deselects the delete button first so it works as a one-shot press rather than a
                // toggle that stays selected.
                button.Select(false);
                controller.DeleteGameInSlot(Index);
            }
        }

        void AbandonMissionButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // There is no isSelected check here: both selecting and deselecting are forwarded, and
            // the button's current IsSelected is passed as the new toggle state.
            if (controller != null)
            {
                controller.ToggleAbandonMissionInSlot(Index, button, button.IsSelected);
            }
        }

        void TutorialButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null)
            {
                controller.ToggleTutorialInSlot(Index, button, button.IsSelected);
            }
        }
    }
}
