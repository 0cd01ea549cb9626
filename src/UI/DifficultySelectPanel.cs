/*
 * Shows a scrolling list of difficulty buttons and a detail area for the difficulty being
 * displayed. A caller first passes the difficulties to SetDifficulties and then calls
 * SetStartingState. SetStartingState rebuilds the pooled buttons, records which difficulty each
 * button stands for, highlights the game's current difficulty and fills the detail area. Highlight
 * and selection changes from the button group are mapped back to difficulties through that record
 * and re-raised as OnDifficultyHighlighted and OnDifficultySelected. The detail area itself is
 * redrawn only when UpdateViewForDifficulty is called. Locked difficulties appear as "???" both on
 * their button and in the detail area.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class DifficultySelectPanel : AnimatingPanel
    {
        [SerializeField] private ObjectPool buttonPool = null;
        [SerializeField] private ObjectPool resourceCellPool = null;

        [SerializeField] private TextMeshProUGUI highlightedDifficultyTitle = null;
        [SerializeField] private TextMeshProUGUI highlightedDifficultyDescription = null;
        [SerializeField] private TextMeshProUGUI highlightedDifficultyScoreMultiplier = null;

        [SerializeField] private NavigableButton confirmButton = null;
        [SerializeField] private ScrollingNavigableButtonGroup buttonGroup = null;

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nothing has subscribed.
        /// </summary>
        public event Action<DifficultyData> OnDifficultySelected = (DifficultyData difficulty) => { };
        public event Action<DifficultyData> OnDifficultyHighlighted = (DifficultyData difficulty) => { };

        public ScrollingNavigableButtonGroup ButtonGroup { get { return buttonGroup; } }
        public NavigableButton ConfirmButton { get { return confirmButton; } }

        public DifficultyData CurrentDisplayedDifficultyInfo { get; private set; }
        public IEnumerable<DifficultyData> DifficultyData { get; private set; }
        /// <summary>
        /// Maps each pooled button to the difficulty it shows. SetStartingState clears and refills
        /// it, and the group event handlers use it to find the difficulty behind a button.
        /// </summary>
        private Dictionary<NavigableButton, DifficultyData> difficultiesByButton = new Dictionary<NavigableButton, DifficultyData>();
        private IEnumerable<ResourceType> allResources;

        protected override void Init()
        {
            buttonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;
            buttonGroup.OnButtonSelected += ButtonGroup_OnButtonSelected;

            // Resource types are read once here and reused each time the bonus cells are drawn.
            allResources = Game.GetAllResourceTypes();

            base.Init();
        }

        /// <summary>
        /// Only stores the sequence; no buttons are built until SetStartingState runs.
        /// </summary>
        public void SetDifficulties(IEnumerable<DifficultyData> difficulties)
        {
            if (isInitialized == false)
            {
                Init();
            }

            DifficultyData = difficulties;
        }

        public void SetStartingState(ControllerSupport.GameInputScheme currentInputScheme)
        {
            if (isInitialized == false)
            {
                Init();
            }

            // The map and both pools are emptied before the null check, so a null difficulty list
            // leaves the panel with no buttons and no bonus cells.
            difficultiesByButton.Clear();
            buttonPool.Clear<NavigableButton>();
            resourceCellPool.Clear<BasicInfoCell>();

            if (DifficultyData == null)
            {
                return;
            }

            DifficultyData currentDifficulty = Game.GetCurrentDifficulty();
            NavigableButton selectedButton = null;

            foreach (DifficultyData difficulty in DifficultyData)
            {
                NavigableButton button = buttonPool.Obtain<NavigableButton>();
                // An unlocked difficulty shows its localized name and is enabled; a locked one
                // shows "???" and is disabled.
                button.SetText(Game.IsDifficultyUnlocked(difficulty) ? difficulty.GetLocalizedName(Game) : "???");
                button.SetEnabled(Game.IsDifficultyUnlocked(difficulty));
                difficultiesByButton[button] = difficulty;

                // Remembers the button of the game's current difficulty so that button can start
                // highlighted.
                if (difficulty == currentDifficulty)
                {
                    selectedButton = button;
                }
            }

            // Refreshed only after every button has been obtained and mapped, so the group sees
            // the full set.
            buttonGroup.RefreshButtonList();
            selectedButton.Highlight(true);

            // Under keyboard and mouse the starting button is only highlighted; under any other
            // input scheme it is also selected.
            if (currentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
            {
                selectedButton.Select(true);
            }

            UpdateViewForDifficulty(currentDifficulty);
        }

        /// <summary>
        /// Redraws the detail area for one difficulty, or leaves it blank when the difficulty is
        /// null, and removes any previous bonus cells.
        /// </summary>
        public void UpdateViewForDifficulty(DifficultyData difficulty)
        {
            if (isInitialized == false)
            {
                Init();
            }

            CurrentDisplayedDifficultyInfo = difficulty;
            resourceCellPool.Clear<BasicInfoCell>();

            // All three labels are hidden first. A null difficulty leaves them hidden, and a
            // locked one shows only the title and description.
            highlightedDifficultyTitle.gameObject.SetActive(false);
            highlightedDifficultyDescription.gameObject.SetActive(false);
            highlightedDifficultyScoreMultiplier.gameObject.SetActive(false);

            if (difficulty != null)
            {
                if (Game.IsDifficultyUnlocked(difficulty))
                {
                    highlightedDifficultyTitle.text = difficulty.GetLocalizedName(Game);
                    highlightedDifficultyDescription.text = difficulty.GetLocalizedDescription(Game);
                    // The localized template receives the multiplier formatted with "0.##", so
                    // 1.25 prints as "1.25" and 1.0 prints as "1".
                    highlightedDifficultyScoreMultiplier.text = string.Format(Game.GetUIString("squadSelectionChooseDifficultyScoreMultiplier"), difficulty.scoreModifier.ToString("0.##"));
                    highlightedDifficultyScoreMultiplier.gameObject.SetActive(true);

                    // Adds one pooled cell for each resource whose bonus on this difficulty,
                    // indexed by the resource's ID, is above zero; a bonus of 15 is shown as
                    // "+15%".
                    foreach (ResourceType resource in allResources)
                    {
                        if (difficulty.BonusResourceModifier[resource.ID] > 0)
                        {
                            BasicInfoCell infoCell = resourceCellPool.Obtain<BasicInfoCell>();
                            infoCell.SetView("", $"+{difficulty.BonusResourceModifier[resource.ID]}%", GameController.UIAtlasController.GetResourceSprite(resource.Icon), resource.ResourceTypeData.colour);
                        }
                    }
                }
                else
                {
                    highlightedDifficultyTitle.text = "???";
                    highlightedDifficultyDescription.text = "???";
                }

                highlightedDifficultyTitle.gameObject.SetActive(true);
                highlightedDifficultyDescription.gameObject.SetActive(true);                
            }
        }

        /// <summary>
        /// Re-applies the highlight to the group's first selected button, if there is one.
        /// </summary>
        public void HighlightSelectedDifficultyButton()
        {
            if (isInitialized == false)
            {
                Init();
            }

            NavigableButton selectedButton = buttonGroup.FirstSelectedButton;
            if (selectedButton != null)
            {
                selectedButton.Highlight(true);
            }
        }

        /// <summary>
        /// Deselections are ignored, and so are buttons that are not in the map.
        /// </summary>
        private void ButtonGroup_OnButtonSelected(NavigableButtonGroup group, NavigableButton button, bool isSelected)
        {
            if (isSelected && button != null && difficultiesByButton.ContainsKey(button))
            {
                OnDifficultySelected(difficultiesByButton[button]);
            }
        }

        private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup group, NavigableButton oldHighlight, NavigableButton currentHighlight)
        {
            // Having no highlight, or highlighting a button that is not in the map, is reported as
            // a null difficulty.
            if (currentHighlight != null && difficultiesByButton.ContainsKey(currentHighlight))
            {
                DifficultyData difficulty = difficultiesByButton[currentHighlight];
                OnDifficultyHighlighted(difficulty);
            }
            else
            {
                OnDifficultyHighlighted(null);
            }
        }
    }
}
