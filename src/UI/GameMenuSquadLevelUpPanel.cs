/*
 * Shows the squad's units in six cell slots that Init clones once from a hidden template, and
 * forwards each cell's callbacks to matching events. SetSquad fills cells in the order of
 * Squad.GetAvailableUnits and clears the rest. AnimateIn and AnimateOut run coroutines that fade
 * cells one after another. Animating in first lets the layout group place the occupied cells for
 * one frame, then freezes them. Completion of either animation is reported through events.
 */
using System;
using Peltetix.SRRW.Engine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// This is the root for the top "Level Squad" menu screen.
	/// The level up panel holds the following children panels:
	/// * SkillTreeRoot
	/// * RosterUnitInfoPanel
	/// * PowerInfoPanels
	/// </summary>
	public class GameMenuSquadLevelUpPanel : AnimatingPanel, IUnitLevelUpCellController
	{
		#region Constants

		/// <summary>
		/// Number of cells Init creates. SetSquad indexes cells directly, so it relies on
		/// GetAvailableUnits yielding at most this many units.
		/// </summary>
		private const int maxNumUnits = 6;

		/// <summary>
		/// Each cell fades in over 0.2 s and the next starts 0.05 s later. With six units the
		/// starts fall at 0, 0.05 … 0.25 s, and OnAnimateInComplete fires at 0.3 s, before the last
		/// fade ends at 0.45 s.
		/// </summary>
		private const float cellFadeInTime = 0.2f;

		private const float cellFadeInDelay = 0.05f;

		/// <summary>
		/// Cells fade out bottom-first, 0.1 s each and 0.025 s apart. With six visible cells
		/// OnAnimateOutComplete fires after 0.15 s.
		/// </summary>
		private const float cellFadeOutTime = 0.1f;

		private const float cellFadeOutDelay = 0.025f;

		#endregion

		#region Editor Properties

		[Header("Squad Level Up Panel")]

		[SerializeField]
		private LayoutGroup listLayout;

		[SerializeField]
		private GameMenuUnitLevelUpCell cellTemplate;

		[SerializeField]
		private NavigableButtonGroup buttonGroup;

		[SerializeField]
		private GameMenuSquadLevelUpCellDetailsPanel cellLevelUpDetailPanel;

		[Header("Skill Tree")]

		[SerializeField]
		private AnimatingPanel skillTreeRoot;

		[SerializeField]
		private NavigableButton skillTreeMouseBackButton;

		[SerializeField]
		private RosterUnitInfoPanel rosterUnitInfoPanel;

		[SerializeField]
		private PowerInfoPanels powerInfoPanels;

		[SerializeField]
		private CamaraderieCard cardInfoPanel;

		#endregion

		#region Private Fields

		/// <summary>
		/// Filled only in Init. List order is layout order and the index SetSquad writes by.
		/// </summary>
		private List<GameMenuUnitLevelUpCell> cells = new List<GameMenuUnitLevelUpCell>();

		#endregion

		#region Events

		public event Action OnAnimateInComplete = delegate { };

		public event Action OnAnimateOutComplete = delegate { };

		public event Action<GameMenuUnitLevelUpCell, bool> OnCellHighlighted = delegate { };

		public event Action<GameMenuUnitLevelUpCell, bool> OnCellSelected = delegate { };

		public event Action<GameMenuUnitLevelUpCell, bool> OnCellLevelUpButtonSelected = delegate { };

		public event Action<GameMenuUnitLevelUpCell, bool> OnCellReviveButtonSelected = delegate { };

		public event Action<GameMenuUnitLevelUpCell, bool> OnCellViewUpgradeButtonSelected = delegate { };

		public event Action<GameMenuUnitLevelUpCell, bool> OnCellViewSkillTreeButtonSelected = delegate { };

		#endregion

		#region Public Properties

		public NavigableButtonGroup ButtonGroup
		{
			get
			{
				return buttonGroup;
			}
		}

		public Squad Squad
		{
			get;
			private set;
		}

		public GameMenuSquadLevelUpCellDetailsPanel CellLevelUpDetailPanel
		{
			get
			{
				return cellLevelUpDetailPanel;
			}
		}

		public AnimatingPanel SkillTreeRoot
		{
			get
			{
				return skillTreeRoot;
			}
		}

		public RosterUnitInfoPanel RosterUnitInfoPanel
		{
			get
			{
				return rosterUnitInfoPanel;
			}
		}

		public PowerInfoPanels PowerInfoPanels
		{
			get
			{
				return powerInfoPanels;
			}
		}

		public CamaraderieCard CardInfoPanel
		{
			get
			{
				return cardInfoPanel;
			}
		}

		public NavigableButton SkillTreeMouseBackButton
		{
			get
			{
				return skillTreeMouseBackButton;
			}
		}

		#endregion

		#region Unity Methods

		protected override void Init()
		{
			// The template is only a clone source. Clones share its parent, so the layout group
			// arranges them.
			cellTemplate.gameObject.SetActive(false);
			// A duration of 0 hides each child panel at once rather than animating it.
			cellLevelUpDetailPanel.SetVisible(false, 0);
			skillTreeRoot.SetVisible(false, 0);
			rosterUnitInfoPanel.SetVisible(false, 0);
			powerInfoPanels.SetVisible(false, 0);
			cardInfoPanel.SetVisible(false);
			cardInfoPanel.EnableHighlightingEffects(false);

			for (int i = 0; i < maxNumUnits; i++)
			{
				GameMenuUnitLevelUpCell cell = Instantiate(cellTemplate, cellTemplate.transform.parent);
				cell.SetController(this);
				// Binds each cell's prompts to the shared listener using the same action names the
				// listener polls for its events.
				cell.ConfigureLevelUpButton(GameMenuController.InputListener, GameMenuInputListener.LEVEL_UP_UNIT_ACTION);
				cell.ConfigureInspectIcon(GameMenuController.InputListener, GameMenuInputListener.VIEW_LEVEL_UP_DETAILS_ACTION);
				cell.ConfigureViewSkillTreeIcon(GameMenuController.InputListener, GameMenuInputListener.VIEW_SKILL_TREE);
				// Clones start hidden; DoAnimateIn fades in the ones that hold a unit.
				cell.SetVisible(false);
				cells.Add(cell);
			}

			base.Init();
		}

		#endregion

		#region Public Methods

		public void SetSquad(Squad squad)
		{
			if (!isInitialized)
				Init();

			Squad = squad;

			int cellIndex = 0;
			// Example: four available units fill cells 0–3, and cells 4 and 5 then get null.
			foreach (Unit unit in Squad.GetAvailableUnits())
			{
				cells[cellIndex].SetUnit(unit);
				cellIndex++;
			}

			for (int i = cellIndex, imax = cells.Count; i < imax; i++)
			{
				cells[i].SetUnit(null);
			}
		}

		/// <summary>
		/// This method does not initialize the panel; before Init the list is empty and the call
		/// does nothing.
		/// </summary>
		public void SetAllCellLevelUpAndReviveButtonFills(float current, float max)
		{
			foreach (var cell in cells)
			{
				cell.SetLevelUpAndReviveButtonFills(current, max);
			}
		}

		public GameMenuUnitLevelUpCell GetHighlightedCell()
		{
			if (!isInitialized)
				Init();

			if (buttonGroup.HighlightedButton != null)
			{
				// The as cast returns null if the highlighted button is not a level-up cell.
				return buttonGroup.HighlightedButton as GameMenuUnitLevelUpCell;
			}
			
			return null;
		}

		public void HighlightCell(Unit unit)
		{
			foreach (var cell in cells)
			{
				// Only the first visible cell holding the unit is highlighted. A null unit matches
				// nothing because of the null check.
				if (cell.IsVisible && cell.Unit != null && cell.Unit == unit)
				{
					cell.Highlight(true);
					break;
				}
			}
		}

		public GameMenuUnitLevelUpCell GetFirstCellThatCanLevelUp()
		{
			if (!isInitialized)
				Init();

			foreach (GameMenuUnitLevelUpCell cell in cells)
			{
				// Cells are searched in list order, which follows the order of GetAvailableUnits.
				if (cell.IsVisible && cell.CanLevelUp)
				{
					return cell;
				}
			}

			return null;
		}

		public void AnimateIn()
		{
			if (!isInitialized)
				Init();

			// Cancels any running in or out sequence so two do not interleave. The stopped
			// sequence never raises its completion event.
			StopAllCoroutines();

			SetVisible(true, 0.4f);
			// StartCoroutine cannot run on an inactive object. In that case only the panel
			// visibility changes and no completion event is raised.
			if (gameObject.activeInHierarchy)
			{
				StartCoroutine(DoAnimateIn());
			}
		}

		public void AnimateOut()
		{
			if (!isInitialized)
				Init();

			StopAllCoroutines();

			SetVisible(false, 0.25f);

			if (gameObject.activeInHierarchy)
			{
				StartCoroutine(DoAnimateOut());
			}
		}

		/// <summary>
		/// Does not initialize the panel; before Init it returns false because the list is empty.
		/// </summary>
		public bool IsALevelUpableCellHighlighted()
		{
			foreach (GameMenuUnitLevelUpCell cell in cells)
			{
				if (cell.CanLevelUp && cell.IsHighlighted)
					return true;
			}

			return false;
		}
		
		#endregion

		#region Private Methods
		/// <summary>
		/// Runs over two frames. The first yield lets the enabled layout group arrange the occupied
		/// cells before it is switched off, and the second gives one more frame before the fades
		/// begin.
		/// </summary>
		private IEnumerator SetPositions()
		{
			// turn on the layout to get positions
			listLayout.enabled = true;
			// turn on all units
			for (int i = 0, imax = cells.Count; i < imax; i++)
			{
				if (cells[i].Unit != null)
				{
					cells[i].VisibilityControlPanel.SetVisible(true, 0);
				}	
			}

			yield return null;
			// turn off the layout to keep stable positions
			listLayout.enabled = false;
			// leave the units off
			for (int i = 0, imax = cells.Count; i < imax; i++)
			{
				cells[i].VisibilityControlPanel.SetVisible(false, 0);
			}

			yield return null;
		}

		private IEnumerator DoAnimateIn()
		{
			// Unity runs the nested enumerator to its end before the fade loop starts.
			yield return SetPositions();
			// crawl through and animate them in
			for (int i = 0, imax = cells.Count; i < imax; i++)
			{
				// Cells without a unit are skipped and add no delay.
				if (cells[i].Unit != null)
				{
					cells[i].VisibilityControlPanel.SetVisible(true, cellFadeInTime);
					yield return Tools.GetPooledWaitForSeconds(cellFadeInDelay);
				}
			}

			OnAnimateInComplete();
		}

		private IEnumerator DoAnimateOut()
		{
			// Start in the bottom.
			for (int i = cells.Count - 1; i >= 0; i--)
			{
				// Only visible cells fade and add a delay, so hidden cells cost no time.
				if (cells[i].IsVisible)
				{
					cells[i].VisibilityControlPanel.SetVisible(false, cellFadeOutTime);
					yield return Tools.GetPooledWaitForSeconds(cellFadeOutDelay);
				}
			}
			OnAnimateOutComplete();
		}

		#endregion

		#region IUnitLevelUpCellController Interface

		/// <summary>
		/// These interface methods only forward to the events; subscribers decide what each action
		/// does.
		/// </summary>
		public void UnitSelectCellHighlighted(GameMenuUnitLevelUpCell cell, bool doHighlight)
		{
			OnCellHighlighted(cell, doHighlight);
		}

		public void UnitSelectCellSelected(GameMenuUnitLevelUpCell cell, bool doSelect)
		{
			OnCellSelected(cell, doSelect);
		}

		public void UnitSelectCellLevelUpButtonSelected(GameMenuUnitLevelUpCell cell, bool doSelect)
		{
			OnCellLevelUpButtonSelected(cell, doSelect);
		}

		public void UnitSelectCellReviveButtonSelected(GameMenuUnitLevelUpCell cell, bool doSelect)
		{
			OnCellReviveButtonSelected(cell, doSelect);
		}

		public void UnitSelectCellViewUpgradeButtonSelected(GameMenuUnitLevelUpCell cell, bool doSelect)
		{
			OnCellViewUpgradeButtonSelected(cell, doSelect);
		}

		public void UnitSelectCellViewSkillTreeButtonSelected(GameMenuUnitLevelUpCell cell, bool doSelect)
		{
			OnCellViewSkillTreeButtonSelected(cell, doSelect);
		}

		#endregion
	}
}
