/*
 * Builds a tabbed shop of hero perk upgrades, with one tab per player unit class and a pooled list
 * of cells for the selected class. Init caches each class's perk groups and collects the perks
 * granted by meta-progression unlocks. It then creates one tab per class and records which perks
 * can be shown, meaning those not granted by meta unlocks and not starter perks.
 * UpdateUnlockedTabs shows only tabs for classes the player owns that still have showable perks.
 * Selecting a tab only raises OnTabSelected with the class ID, and UpdateViewForUnitClass redraws
 * the cells. Cells call back through TriggerCellUpgradeButtonSelected, which raises
 * OnCellUpgradeButtonSelected.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI { 
	public class HeroPerkPurchasePanel : AnimatingPanel
	{
		[Header("Hero Perk Purchase Panel")]
		[SerializeField]
		private HeroPerkPurchasePanelCell cellTemplate;

		[SerializeField]
		private ChibiSquadUnit tabTemplate;

		[SerializeField]
		private TextMeshProUGUI currentTabClassText;

		[SerializeField]
		private TextMeshProUGUI descriptionText;

		[SerializeField]
		private TextMeshProUGUI currentResourceTotalText;

		// chabi upgrade icon
		[SerializeField]
		private Image currentResourceIcon;

		[SerializeField]
		private ScrollingNavigableButtonGroup buttonGroup;

		[SerializeField]
		private NavigableButtonGroup tabButtonGroup;

		[Header("Mouse")]
		[SerializeField]
		private NavigableButton mouseBackButton;

		/// <summary>
		/// Both events start with an empty handler so they can be raised without checking for
		/// subscribers.
		/// </summary>
		public event System.Action<HeroPerkPurchasePanelCell> OnCellUpgradeButtonSelected = (HeroPerkPurchasePanelCell a) => { };

		public event System.Action<string> OnTabSelected = (string a) => { };

		/// <summary>
		/// Pool of cells; a hidden cell counts as free and is handed out again by GetPooledCell.
		/// </summary>
		private List<HeroPerkPurchasePanelCell> cells = new List<HeroPerkPurchasePanelCell>();
		private Dictionary<ChibiSquadUnit, string> unitClassByTab = new Dictionary<ChibiSquadUnit, string>();
		/// <summary>
		/// Tabs in creation order, used wherever a stable order matters, such as picking the first
		/// visible tab.
		/// </summary>
		private List<ChibiSquadUnit> tabsAsList = new List<ChibiSquadUnit>();
		private Dictionary<string, List<string>> heroPerkGroupsByUnitClass = new Dictionary<string, List<string>>();
		/// <summary>
		/// Holds only perks that are neither starter perks nor granted by a meta-progression
		/// unlock. A class with no such perks has no key here at all, so every lookup checks
		/// ContainsKey first.
		/// </summary>
		private Dictionary<string, List<HeroPerkData>> showableHeroPerksByUnitClass = new Dictionary<string, List<HeroPerkData>>();
		private HashSet<string> metaProgressionHeroPerks = new HashSet<string>();

		public ScrollingNavigableButtonGroup ButtonGroup => buttonGroup;

		public NavigableButtonGroup TabButtonGroup => tabButtonGroup;

		public NavigableButton MouseBackButton => mouseBackButton;

		public string UnitClassID { 
			get;
			private set;
		}

		#region Init
		protected override void Init()
		{
			// do work to create our cache of listings
			foreach (var unitClass in Game.Rules.playerUnitClasses)
			{
				// The list is created once per class, so a repeated class entry appends its groups
				// to the same list.
				if (!heroPerkGroupsByUnitClass.ContainsKey(unitClass))
				{
					heroPerkGroupsByUnitClass[unitClass] = new List<string>();
				}

				var heroPerkGroups = Game.GetAllHeroPerkGroupsForUnitClass(unitClass);
				foreach(var heroPerkGroup in heroPerkGroups)
				{
					heroPerkGroupsByUnitClass[unitClass].Add(heroPerkGroup);
				}
			}

			// These perk IDs must be collected before the tab loop below, which filters each
			// class's perks against this set.
			var metaUnlocks = Game.GetAllMetaProgressionUnlocks();
			foreach (var metaUnlock in metaUnlocks)
			{
				foreach (var heroPerkID in metaUnlock.unlockHeroPerks)
				{
					metaProgressionHeroPerks.Add(heroPerkID);
				}
			}

			foreach (var unitClass in heroPerkGroupsByUnitClass.Keys)
			{						
				// Each tab is a copy of the hidden template under the same parent, wired to
				// Tab_OnSelected and mapped back to its class.
				var tab = GameObject.Instantiate<ChibiSquadUnit>(tabTemplate, tabTemplate.transform.parent);
				var unitData = Game.GetUnitClassData(unitClass);
				tab.SetUnitClassData(unitData);
				tab.OnSelected += Tab_OnSelected;
				unitClassByTab[tab] = unitClass;
				tabsAsList.Add(tab);

				foreach (var heroPerkGroup in heroPerkGroupsByUnitClass[unitClass])
				{
					var heroPerkList = Game.GetHeroPerkListForGroup(unitClass, heroPerkGroup);
					foreach (var heroPerk in heroPerkList)
					{
						if (!metaProgressionHeroPerks.Contains(heroPerk.id) && !heroPerk.starter)
						{
							if (!showableHeroPerksByUnitClass.ContainsKey(unitClass))
							{
								showableHeroPerksByUnitClass[unitClass] = new List<HeroPerkData>();
							}
							showableHeroPerksByUnitClass[unitClass].Add(heroPerk);
						}
					}
				}
			}

			// Rebuilds the navigation list so the newly created tabs can be reached by cycling.
			tabButtonGroup.RefreshButtonList();

			// Templates are hidden so only their copies ever appear.
			cellTemplate.SetVisible(false);
			tabTemplate.SetVisible(false);

			base.Init();
		}
		#endregion

		#region Public Methods

		public void UpdateUnlockedTabs()
		{
			if (!isInitialized)
			{
				Init();
			}


			var unlockedUnits = Game.GetPlayerUnitList();
			foreach (var tab in tabsAsList)
			{
				if (unitClassByTab.ContainsKey(tab))
				{
					// See if this class is unlocked
					var unitClass = unitClassByTab[tab];
					// A tab shows only if some owned unit has this class and the class has at
					// least one showable perk. For example, an owned class whose perks are all
					// starter perks keeps its tab hidden.
					var doSHowTab = false;
					foreach (var unit in unlockedUnits)
					{
                        if (unit.unitClass.Equals(unitClass))
                        {
							doSHowTab = true;
							break;
                        }
                    }

					// And that we have perks to display
					var hasHeroPerksToHow = showableHeroPerksByUnitClass.ContainsKey(unitClass) && showableHeroPerksByUnitClass[unitClass].Count > 0;
					tab.SetVisible(doSHowTab && hasHeroPerksToHow);
					tab.ShowAsPotentialActiveUnit(true);
				}
			}
		}

		public void SelectStartingTab()
		{
			if (!isInitialized)
			{
				Init();
			}

			// Selects the first visible tab in creation order; if no tab is visible, nothing is
			// selected.
			foreach (var tab in tabsAsList)
			{
				if (tab.IsVisible)
				{
					tab.Select(true);
					return;
				}
			}
		}

		public void UpdateViewForUnitClass(string unitClassID)
		{
			if (!isInitialized)
			{
				Init();
			}

			// An unknown class ID is ignored and leaves both the view and UnitClassID unchanged.
			if (heroPerkGroupsByUnitClass.ContainsKey(unitClassID))
			{
				UnitClassID = unitClassID;

				foreach (var tab in tabsAsList)
                {
					tab.ShowAsActiveUnit(tab.UnitClassData.id.Equals(UnitClassID));
                }

				var unitData = Game.GetUnitClassData(UnitClassID);
				currentTabClassText.text = unitData.GetLocalizedName(Game);
				descriptionText.text = string.Format(Game.GetUIString("rebelBaseHeroPerkPurchasePanelDescription"), unitData.GetLocalizedName(Game));

				var resourceType = Game.HeroPerkUpgradeResourceType;
				var resource = Game.PlayerResources[resourceType];
				currentResourceTotalText.text = Tools.GetPooledStringFromInt(resource);
				currentResourceIcon.sprite = UIAtlasController.GetResourceSprite(resourceType.Icon);
				currentResourceIcon.color = resourceType.Colour;

				// All cells are hidden first so GetPooledCell can reuse each of them for this
				// class.
				EnableAllCells(false);

				foreach (var heroPerkGroup in heroPerkGroupsByUnitClass[unitClassID])
				{
					var perkList = Game.GetHeroPerkListForGroup(unitClassID, heroPerkGroup);
					// Each group shows one cell, either the next perk to buy or the last perk once
					// the group is complete. For a group of 3 perks with index 1 purchased, next
					// is 2, and 2 >= 3 is false, so perkList[2] is offered to buy. With index 2
					// purchased, next is 3, and 3 >= 3 is true, so perkList[2] is shown as maxed.
					var highestPerkLevel = Game.GetLastPurchasedHeroPerkForGroup(unitClassID, heroPerkGroup);
					var nextHighestPerkLevel = highestPerkLevel + 1;
					var isMaxedOut = nextHighestPerkLevel >= perkList.Count;
					var cellPerk = isMaxedOut ? perkList[highestPerkLevel] : perkList[nextHighestPerkLevel];

					// only show the ones meta progression haven't purchased for us
					if (showableHeroPerksByUnitClass.ContainsKey(unitClassID) && showableHeroPerksByUnitClass[unitClassID].Contains(cellPerk))
                    {
						var cell = GetPooledCell();
						cell.SetHeroPerkData(cellPerk);
						cell.UpdateView(isMaxedOut);
						cell.SetVisible(true);
					}	
				}
			}
		}

		public void SetAllCellUpgradeButtonFills(float amount)
		{
			if (!isInitialized)
			{
				Init();
			}

			// Applies one fill amount to every pooled cell, hidden ones included.
			foreach (var cell in cells)
			{
				cell.SetUpgradeFillAmount(amount);
			}
		}

		public void CycleNextTab()
        {
			if (!isInitialized)
			{
				Init();
			}

			tabButtonGroup.SelectNextButton();
		}

		public void CyclePreviousTab()
		{
			if (!isInitialized)
			{
				Init();
			}

			tabButtonGroup.SelectPreviousButton();
		}

		public void TriggerCellUpgradeButtonSelected(HeroPerkPurchasePanelCell cell)
		{
			if (cell != null)
			{
				OnCellUpgradeButtonSelected(cell);
			}
		}

		public void SetInputListener(GameInputListener inputListener)
        {
			if (!isInitialized)
			{
				Init();
			}

			buttonGroup.SetInputListener(inputListener);
        }

		#endregion

		#region Private Methods

		private void EnableAllCells(bool doEnable)
		{
			foreach (var cell in cells)
			{
				cell.SetVisible(doEnable);
			}
		}

		/// <summary>
		/// Returns the first hidden cell, or else makes a new hidden copy of the template. The
		/// caller must make the cell visible after filling it, otherwise the next call returns the
		/// same cell. A new cell gets this panel as its controller and is added to the scrolling
		/// group's navigation list.
		/// </summary>
		private HeroPerkPurchasePanelCell GetPooledCell()
		{
			foreach (var cell in cells)
			{
				if (!cell.IsVisible)
				{
					return cell;
				}
			}

			var newCell = GameObject.Instantiate<HeroPerkPurchasePanelCell>(cellTemplate, cellTemplate.transform.parent);
			newCell.SetVisible(false);
			newCell.SetController(this);
			cells.Add(newCell);
			buttonGroup.RefreshButtonList();

			return newCell;
		}

		#endregion

		private void Tab_OnSelected(NavigableButton button, bool isSelected)
		{
			// Reacts only to selection, not deselection, and only for tabs created in Init,
			// passing on that tab's class ID.
			if (isSelected && unitClassByTab.ContainsKey(button as ChibiSquadUnit))
			{
				OnTabSelected(unitClassByTab[button as ChibiSquadUnit]);
			}
		}
	}
}
