/*
 * Popup where the player chooses to heal the group, heal one unit or decline, for health, shields
 * or armor depending on the stage. UpdateView stores the stage, writes the title and group-heal
 * texts, hides the pooled unit cells and fills one cell per available unit above zero health,
 * creating cells as needed. Highlighting a button previews the heal on the cells, and selecting
 * one calls back into the stored stage. The animation coroutines let callers play the previewed
 * change on one cell or on all of them.
 */
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class HealingSelectionEventPopup : BaseEventPopup
    {
        #region Public Properties

		/// <summary>
		/// When false, every button handler below returns at once, so highlights show no previews
		/// and selections reach no stage callback.
		/// </summary>
		public bool ListenToButtonEvents { get; set; } = true;

        #endregion // Public Properties

		#region Serialized Variables

		[SerializeField] private Transform unitContainer;
        [SerializeField] private HealingSelectionEventUnit unitTemplate;
        [SerializeField] private NavigableButton healGroupButton;
        [SerializeField] private NavigableButton declineButton;
		[SerializeField] private TextMeshProUGUI healGroupButtonText;
		[SerializeField] private TextMeshProUGUI healGroupAmountText;
			
		[SerializeField] private TextMeshProUGUI eventNameText;

        #endregion // Serialized Variables

        #region Private Variables

        /// <summary>
        /// Pooled unit cells; inactive ones are reused before new ones are instantiated.
        /// </summary>
        private List<HealingSelectionEventUnit> cells = new List<HealingSelectionEventUnit>();
        /// <summary>
        /// Stage from the last UpdateView; the button handlers read amounts and context from it and
        /// send selections to it.
        /// </summary>
        private EventStage eventStage = null;

		/// <summary>
		/// Set when GetPooledCell instantiates a cell, so the navigation group is rebuilt once
		/// after the fill loop rather than once for every new cell.
		/// </summary>
		private bool updateButtonGroup;

        #endregion // Private Variables

        #region MonoBehaviour Methods–––––––––––––––––––––––––

        /// <summary>
        /// Called by the engine when the popup is instantiated in the scene for the first time.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            // The template is only cloned, so it is deactivated and never shows as a cell itself.
            unitTemplate.gameObject.SetActive(false);
            healGroupButton.OnHighlighted += OnHealGroupHighlighted;
            healGroupButton.OnSelected += OnHealGroupSelected;
            // The decline button is optional; without it the popup offers only group and unit
            // heals.
            if (declineButton != null)
            {
                declineButton.OnSelected += OnDeclineSelected;
            }
        }

        /// <summary>
        /// Called by the engine when the popup or any of its parents are active.
        /// This normally means when the popup is first instantiated and any time
        /// this or any of its parents are reenabled.
        /// </summary>
        public override void UpdateView(EventStage eventStage)
        {
            // Init may not have run yet, and the handlers it subscribes must be in place before
            // the view is filled.
            if (!isInitialized)
            {
                Init();
            }

            // Disable all cells by default. This hides them unless populated later
            this.eventStage = eventStage;

            eventNameText.text = eventStage.EventTitle;
            // A context not listed here leaves both texts as an earlier stage set them.
            switch (eventStage.EventStageData.HealingContext)
            {
                case EventStage.HealingContext.Armor:
                    healGroupButtonText.text = Game.GetUIString("healingSelectionEventHealGroupArmor");
                    // An amount of 1 picks the singular string key, and any other amount, 0
                    // included, picks the plural one; the amount is then formatted into it.
                    if (eventStage.EventStageData.healGroupAmount == 1)
                    {
                        healGroupAmountText.text = string.Format(Game.GetUIString("healingSelectionEventGroupArmorAmountSingular"), eventStage.EventStageData.healGroupAmount);
                    }
                    else
                    {
                        healGroupAmountText.text = string.Format(Game.GetUIString("healingSelectionEventGroupArmorAmount"), eventStage.EventStageData.healGroupAmount);
                    }
                    break;
                case EventStage.HealingContext.Health:
                    healGroupButtonText.text = Game.GetUIString("healingSelectionEventHealGroup");
                    if (eventStage.EventStageData.healGroupAmount == 1)
                    {
                        healGroupAmountText.text = string.Format(Game.GetUIString("healingSelectionEventGroupAmountSingular"), eventStage.EventStageData.healGroupAmount);
                    }
                    else
                    {
                        healGroupAmountText.text = string.Format(Game.GetUIString("healingSelectionEventGroupAmount"), eventStage.EventStageData.healGroupAmount);
                    }
                    break;
                case EventStage.HealingContext.Shields:
                    healGroupButtonText.text = Game.GetUIString("healingSelectionEventHealGroupShield");
                    if (eventStage.EventStageData.healGroupAmount == 1)
                    {
                        healGroupAmountText.text = string.Format(Game.GetUIString("healingSelectionEventGroupShieldAmountSingular"), eventStage.EventStageData.healGroupAmount);
                    }
                    else
                    {
                        healGroupAmountText.text = string.Format(Game.GetUIString("healingSelectionEventGroupShieldAmount"), eventStage.EventStageData.healGroupAmount);
                    }
                    break;
            }

            // SetVisible(false) runs on every cell first, so cells left from an earlier, larger
            // fill don't stay shown.
            EnableAllCells(false);
            Game.PlayerSquad.ForEachAvailableUnit(
                // Per unit:
                playerUnit =>
                {
                    // Units at or below zero health get no cell, so they can't be picked for
                    // healing here.
                    if (playerUnit.CurrentHealth > 0)
                    {
                        // The cell's UpdateView below activates its GameObject, so the next
                        // GetPooledCell call won't hand back the same cell.
                        HealingSelectionEventUnit cell = GetPooledCell();
                        cell.SetVisible(true);
                        cell.UpdateView(playerUnit);
                    }
                },
                // Post iteration:
                null
            );

            // Refreshing after the loop lets the group see every cell added in this pass.
            if (updateButtonGroup)
            {
                navigableButtonGroup.RefreshButtonList();
                updateButtonGroup = false;
            }
        }

		#endregion // MonoBehaviour Methods

		#region IEventPopup Methods–––––––––––––––––––––––––––

		/// <summary>
		/// Called by the engine after creation or reveal. It should highlight the
		/// most appropriate button in the popup.
		/// </summary>
		public override void HighlightDefaultButton()
        {
            navigableButtonGroup.NavigateToDefaultButton();
        }

        /// <summary>
        /// Called by the control when navigation away from the popup is initiated.
        /// This occurs regardless of navigation direction.
        /// </summary>
        public override void UnhighlightAllButtons()
        {
            navigableButtonGroup.UnhighlightAllButtons();
        }

        /// <summary>
        /// Called by the control when navigation within the popup is initiated and
        /// this popup is revealed on the canvas.
        /// </summary>
        /// <param name="direction"></param>
        public override void NavigateButtons(Vector2 direction)
        {
            navigableButtonGroup.NavigateTowards(direction);
        }

        /// <summary>
        /// Called by the control when the in-popup select input is detected.
        /// </summary>
        public override void SelectHighlightedButton()
        {
            navigableButtonGroup.SelectHighlightedButton();
        }

        public override void NavigateToDefaultButton()
        {
            navigableButtonGroup.NavigateToDefaultButton();
        }

        public override void OnBack()
        {
        }
		#endregion // IEventPopup Methods

        /// <summary>
        /// Clears texts and previews on every pooled cell, hidden ones included.
        /// </summary>
        public void DisableAllPreviews()
        {
            foreach (HealingSelectionEventUnit cell in cells)
            {
                cell.ClearHealText();
                cell.DisableAllPreviews();
            }
        }

        /// <summary>
        /// Plays the preview animation on the first pooled cell whose Unit is the given unit and
        /// waits for it; with no match it ends at once.
        /// </summary>
        public IEnumerator AnimateCurrentToPreview(Unit unit, float time, EventStage.HealingContext context)
        {
            foreach (HealingSelectionEventUnit cell in cells)
            {
                if (cell.Unit == unit)
                {
                    yield return cell.AnimateCurrentToPreview(time, context);
                    break;
                }
            }
        }

        /// <summary>
        /// Starts every cell's animation as a separate coroutine on this popup so they run
        /// together, then waits time seconds once instead of the sum of the animations.
        /// </summary>
        public IEnumerator AnimateAllCurrentToPreview(float time, EventStage.HealingContext context)
        {
            foreach (HealingSelectionEventUnit cell in cells)
            {
                StartCoroutine(cell.AnimateCurrentToPreview(time, context));
            }

            yield return Tools.GetPooledWaitForSeconds(time);
        }

		#region Private Methods
        private void OnHealGroupHighlighted(NavigableButton button, bool highlighted)
        {
			if (!ListenToButtonEvents)
			{
				return;
			}

			// A highlight shows the group amount on every cell; losing it clears all cells at
			// once.
			if (highlighted)
            {
                foreach (HealingSelectionEventUnit cell in cells)
                {
                    cell.SetHealText(eventStage.EventStageData.healGroupAmount, eventStage.EventStageData.HealingContext);
                    cell.EnableHealPreview(eventStage.EventStageData.healGroupAmount, eventStage.EventStageData.HealingContext);
                }
            }
            else
            {
                DisableAllPreviews();
            }
        }

		private void OnHealGroupSelected(NavigableButton button, bool selected)
		{
			if (!ListenToButtonEvents)
			{
				return;
			}

			if (selected)
            {
                eventStage.OnHealGroupSelected();
            }
        }

        private void OnDeclineSelected(NavigableButton button, bool selected)
		{
			if (!ListenToButtonEvents)
			{
				return;
			}

			if (selected)
            {
                eventStage.OnHealingDeclined();
            }
        }

        private void OnUnitHighlighted(NavigableButton button, bool highlighted)
		{
			if (!ListenToButtonEvents)
			{
				return;
			}

			// Only cells from GetPooledCell subscribe here, so the button is a
			// HealingSelectionEventUnit.
			var cell = button as HealingSelectionEventUnit;
            if (highlighted)
            {
                // Single-unit heals use healUnitAmount, unlike the group button's healGroupAmount.
                cell.SetHealText(eventStage.EventStageData.healUnitAmount, eventStage.EventStageData.HealingContext);
                cell.EnableHealPreview(eventStage.EventStageData.healUnitAmount, eventStage.EventStageData.HealingContext);
            }
            else
            {
                cell.ClearHealText();
                cell.DisableAllPreviews();
            }
        }
		
        private void OnUnitSelected(NavigableButton button, bool selected)
		{
			if (!ListenToButtonEvents)
			{
				return;
			}

			if (selected)
            {
                var cell = button as HealingSelectionEventUnit;
                // The cell's Unit, set by its UpdateView, tells the stage which unit to heal.
                eventStage.OnHealUnitSelected(cell.Unit);
            }
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach (HealingSelectionEventUnit cell in cells)
            {
                cell.SetVisible(false);
            }
        }

        /// <summary>
        /// Returns the first cell whose GameObject is inactive; only when none is free is a new one
        /// cloned under unitContainer, wired to the unit handlers and added to the pool.
        /// </summary>
        private HealingSelectionEventUnit GetPooledCell()
        {
            foreach (HealingSelectionEventUnit cell in cells)
            {
                if (!cell.gameObject.activeSelf)
                {
                    return cell;
                }
            }

            HealingSelectionEventUnit newCell = Instantiate(unitTemplate, unitContainer);
            newCell.OnHighlighted += OnUnitHighlighted;
            newCell.OnSelected += OnUnitSelected;
            cells.Add(newCell);

			// A new button now exists that the navigation group doesn't know about yet.
			updateButtonGroup = true;

            return newCell;
        }
        #endregion // Private Methods
    }
}
