/*
 * Drives a rebel-base building page listing the squad perks and meta unlocks for one building
 * type. Init groups all meta unlocks whose type contains "Building" and all squad perks by their
 * type string. UpdateViewForType then rebuilds both cell pools for the requested type, sets title,
 * description, attendant and the player's total of the page's resource, and refreshes navigation.
 * As controller of both cell kinds, the panel relays their button presses to subscribers through
 * two events.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System;

namespace Peltetix.SRRW.UI {
    public class SquadPerkActivatePanel : AnimatingPanel, IMetaPurchaseUnlockPanelCellController {

        [Header("Squad Perk Activate Panel")]
        [SerializeField] TextMeshProUGUI titleText;
        [SerializeField] TextMeshProUGUI descriptionText;
        [SerializeField] TextMeshProUGUI currentResourceTotalText;
        [SerializeField] Image currentResourceIcon;
        [SerializeField] ObjectPool metaPurchaseUnlockCellPool;
        [SerializeField] ObjectPool squadPerkActivateCellPool;
        [SerializeField] ScrollingNavigableButtonGroup buttonGroup;

        [Header("Attendants")]
        [SerializeField] GameObject labAttendant;
        [SerializeField] GameObject armoryAttendant;

        [Header("Mouse")]
        [SerializeField] NavigableButton mouseBackButton;


        public ScrollingNavigableButtonGroup ButtonGroup { get { return buttonGroup; } }
        public NavigableButton MouseBackButton { get { return mouseBackButton; } }

        /// <summary>
        /// Unlocked squad perks shown for the current type, rebuilt by each UpdateViewForType call.
        /// </summary>
        public List<SquadPerkData> CurrentlyShowingSquadPerkData { get; private set; } = new List<SquadPerkData>();

        Dictionary<string, List<SquadPerkData>> squadPerksByType = new Dictionary<string, List<SquadPerkData>>();
        Dictionary<string, List<MetaPurchasedUnlockData>> metaPurchasedUnlocksByType = new Dictionary<string, List<MetaPurchasedUnlockData>>();
        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscribers does not
        /// throw.
        /// </summary>
        public event Action<SquadPerkActivatePanelCell> OnCellActivateButtonSelected = (a) => { };
        public event Action<MetaPurchaseUnlockPanelCell> OnCellUnlockButtonSelected = (a) => { };

        /// <summary>
        /// Runs once per panel. Only meta unlocks whose type contains "Building", case-sensitively,
        /// are kept; each type string becomes a dictionary key holding its unlocks in Game's order.
        /// Both pools are emptied before use.
        /// </summary>
        protected override void Init() {
            foreach (MetaPurchasedUnlockData unlockData in Game.GetAllMetaPurchasedUnlocks()) {
                if (!unlockData.type.Contains("Building")) { 
                    continue; 
                }

                if (!metaPurchasedUnlocksByType.ContainsKey(unlockData.type)) {
                    metaPurchasedUnlocksByType[unlockData.type] = new List<MetaPurchasedUnlockData>();
                }
                metaPurchasedUnlocksByType[unlockData.type].Add(unlockData);
            }
            metaPurchaseUnlockCellPool.Clear<MetaPurchaseUnlockPanelCell>();


            foreach (SquadPerkData squadPerkData in Game.GetAllSquadPerks()) {
                if (!squadPerksByType.ContainsKey(squadPerkData.type)) {
                    squadPerksByType[squadPerkData.type] = new List<SquadPerkData>();
                }
                squadPerksByType[squadPerkData.type].Add(squadPerkData);
            }
            squadPerkActivateCellPool.Clear<SquadPerkActivatePanelCell>();

            base.Init();
        }

        /// <summary>
        /// Rebuilds both pools for the given type. The building name and description strings are
        /// looked up by capitalising the first letter of the type, so "armory" gives
        /// "rebelBaseBuildingNameArmory".
        /// </summary>
        public void UpdateViewForType(string type) {
            if (!isInitialized) { Init(); }

            CurrentlyShowingSquadPerkData.Clear();
            squadPerkActivateCellPool.Clear<SquadPerkActivatePanelCell>();
            metaPurchaseUnlockCellPool.Clear<MetaPurchaseUnlockPanelCell>();
            string useType = type;
            if (type.Length > 1) { useType = type[0].ToString().ToUpper() + type.Substring(1); }
            else if (type.Length == 1) { useType = type.ToUpper(); }
            titleText.text = Game.GetUIString("rebelBaseBuildingName" + useType);
            descriptionText.text = Game.GetUIString("rebelBaseBuildingPurchaseDesc" + useType);
            // The armory attendant shows only for the exact, case-sensitive string "armory"; every
            // other type shows the lab attendant.
            armoryAttendant.SetActive(type.Equals("armory"));
            labAttendant.SetActive(!armoryAttendant.activeSelf);

            // Only unlocked squad perks get a cell. Locked perks of the type are not listed.
            if (squadPerksByType.ContainsKey(type)) {
                foreach (SquadPerkData squadPerkData in squadPerksByType[type]) {
                    if (Game.IsSquadPerkUnlocked(squadPerkData.id)) {
                        CurrentlyShowingSquadPerkData.Add(squadPerkData);
                    }
                }
                foreach (SquadPerkData squadPerkData in CurrentlyShowingSquadPerkData) {
                    SquadPerkActivatePanelCell cell = squadPerkActivateCellPool.Obtain<SquadPerkActivatePanelCell>();
                    cell.SetController(this);
                    cell.SetSquadPerkData(squadPerkData);
                    cell.UpdateView();
                    cell.SetVisible(true);
                }
            }

            bool foundOneResourceType = false;
            ResourceType displayedResourceType = default(ResourceType);

            foreach (string key in metaPurchasedUnlocksByType.Keys) {
                // Keys match case-insensitively by substring, so a key such as "ArmoryBuilding"
                // matches "armory".
                if (key.ToLower().Contains(type.ToLower())) {
                    // Sorting
                    var cellList = metaPurchasedUnlocksByType[key];
                    // Sorts the stored list in place, so its order persists in the dictionary
                    // across calls.
                    cellList.Sort((x, y) => { 
                        return SortMetaUnlocks(x, y); 
                    });

                    foreach (MetaPurchasedUnlockData unlockData in cellList) {
                        if (!foundOneResourceType) {
                            // The page's resource comes from the first unlock in sorted order,
                            // even if that unlock gets no cell. When no key matches,
                            // displayedResourceType stays at its default value.
                            displayedResourceType = Game.GetMetaUnlockResource(unlockData);
                            foundOneResourceType = true; // We assume, for now, that each page of squads will only have one resource cost.
                        }
                        // Only unlocked, unpurchased unlocks get a cell, even though the sort also
                        // orders purchased and locked ones.
                        if (Game.IsMetaUnlockUnlocked(unlockData.id) && !Game.HasPurchasedMetaUnlock(unlockData)) {
                            MetaPurchaseUnlockPanelCell cell = metaPurchaseUnlockCellPool.Obtain<MetaPurchaseUnlockPanelCell>();
                            cell.FillToSelectTime = 0.5f;
                            cell.SetController(this);
                            cell.SetMetaPurchasedUnlockData(unlockData);
                            cell.UpdateView();
                            cell.SetVisible(true);
                        }
                    }
                    break; // Assumed that each building has only one type of resource in the store so break to avoid duplicates
                }
            }

            int currentResourceTotal = Game.PlayerResources[displayedResourceType];
            currentResourceTotalText.text = Tools.GetPooledStringFromInt(currentResourceTotal);
            currentResourceIcon.sprite = UIAtlasController.GetResourceSprite(displayedResourceType.Icon);
            currentResourceIcon.color = displayedResourceType.Colour;

            // Run after both pools change so that navigation includes the new cells.
            buttonGroup.RefreshButtonList();
        }
        /// <summary>
        /// Acts only when the highlighted button is a squad perk cell; a highlighted meta unlock
        /// cell is ignored.
        /// </summary>
        public void SelectHighlightedCellActivateButton() {
            if (!isInitialized) { Init(); }

            var highlighted = buttonGroup.HighlightedButton;
            if (highlighted != null && highlighted is SquadPerkActivatePanelCell) {
                var cell = highlighted as SquadPerkActivatePanelCell;
                if (cell != null) {
                    cell.SelectActivateButton(true);
                }
            }
        }

        /// <summary>
        /// Resetting the fill to zero also stops each cell's hold sound.
        /// </summary>
        public void StopAllFillToSelectButtons() {
            if (!isInitialized) { Init(); }

            foreach (MetaPurchaseUnlockPanelCell cell in metaPurchaseUnlockCellPool.GetAllObtainedObjects<MetaPurchaseUnlockPanelCell>()) {
                cell.SetUnlockFillAmount(0f);
            }
        }

        public void TriggerCellActivateButtonSelected(SquadPerkActivatePanelCell cell) {
            if (cell != null) {
                OnCellActivateButtonSelected(cell);
            }
        }

        public void SetInputListener(GameInputListener inputListener) {
            if (!isInitialized) { Init(); }

            buttonGroup.SetInputListener(inputListener);
        }

        public void TriggerCellUnlockButtonSelected(MetaPurchaseUnlockPanelCell cell) {
            if (cell != null) {
                OnCellUnlockButtonSelected(cell);
            }
        }

        /// <summary>
        /// Orders unpurchased before purchased. If both are locked, the one available in the
        /// earlier era comes first; otherwise unlocked comes before locked. Ties go to ascending
        /// resourceCost, so two unlocked, unpurchased unlocks costing 50 and 100 sort 50 first.
        /// Equal costs return 0.
        /// </summary>
        int SortMetaUnlocks(MetaPurchasedUnlockData x, MetaPurchasedUnlockData y) {
            bool xIsPurchased = Game.HasPurchasedMetaUnlock(x);
            bool yIsPurchased = Game.HasPurchasedMetaUnlock(y);

            if (!xIsPurchased && yIsPurchased) {
                return -1;
            }

            if (xIsPurchased && !yIsPurchased) {
                return 1;
            }

            bool xIsUnlocked = Game.IsMetaUnlockUnlocked(x.id);
            bool yIsUnlocked = Game.IsMetaUnlockUnlocked(y.id);
            if (!xIsUnlocked && !yIsUnlocked) {
                EraData xEra = Game.GetNextEraMetaUnlockIsAvailable(x);
                EraData yEra = Game.GetNextEraMetaUnlockIsAvailable(y);

                if (Game.AreErasInOrder(xEra, yEra)) {
                    return -1;
                }
                if (Game.AreErasInOrder(yEra, xEra)) {
                    return 1;
                }
            } else {
                if (xIsUnlocked && !yIsUnlocked) {
                    return -1;
                }
                if (!xIsUnlocked && yIsUnlocked) {
                    return 1;
                }
            }

            if (x.resourceCost < y.resourceCost) {
                return -1;
            }

            if (x.resourceCost == y.resourceCost) {
                return 0;
            }

            return 1;
        }
    }
}
