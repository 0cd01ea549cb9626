/*
 * Bar showing one unit's portrait, name, class, level, stat bars, dead marker and equipment cells,
 * taken from either a live Unit or a UnitInfo results record. The SetUnit overloads only store
 * their argument. RefreshView then rebuilds every part, and each Refresh method prefers Unit over
 * UnitInfo when both are set. The bar also serves as controller for its equipment cells,
 * forwarding their callbacks to public events. The highlight helpers enable and highlight the cell
 * matching an equipment slot and disable the rest.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class UnitDetailsBar : AnimatingPanel, IEquipmentCellController
    {
        #region PROPERTIES
        public Peltetix.SRRW.Engine.Unit Unit { get; private set; }
        public Peltetix.SRRW.Engine.GameResults.UnitInfo UnitInfo { get; private set; }

        /// <summary>
        /// The cell picked by the last HighlightAndEnableEquipmentSlot call, or null when none
        /// matched.
        /// </summary>
        public EquipmentCell HighlightedCell { get; private set; }
        #endregion


        #region FIELDS
        [Header("Basic Details")]
        [SerializeField] private GameObject unitDetailsRoot;
        [SerializeField] private GameObject noUnitRoot;
        [SerializeField] private UnitPortrait portraitImage;
        [SerializeField] private TextMeshProUGUI unitNameText;
        [SerializeField] private TextMeshProUGUI unitClassNameText;
        [SerializeField] private TextMeshProUGUI unitLevelText;
        [SerializeField] private UnitStatBars unitStatBars;

        [Header("Equipment")]
        [SerializeField] private List<EquipmentCell> equipmentSlots;

        [Header("Dead Indicator")]
        [SerializeField] private AnimatingPanel deadIndicator;
        #endregion


        #region EVENTS
        /// <summary>
        /// Every event starts with an empty handler so it can be raised without a null check.
        /// </summary>
        public event System.Action<EquipmentCell, bool> OnEquipmentCellHighlighted = (a, b) => {};
        public event System.Action<EquipmentCell, bool> OnEquipmentCellSelected = (a, b) => {};
        public event System.Action<EquipmentCell> OnEquipmentRightClicked = (a) => {};
        public event System.Action<EquipmentCell, bool> OnEquipmentCellSellButtonSelected = (a, b) => {};
        public event System.Action<EquipmentCell, bool> OnEquipmentCellUnequipButtonSelected = (a, b) => {};
        #endregion


        #region ABSTRACT & OVERRIDES
        protected override void Init()
        {
            base.Init();
        }
        #endregion


        #region API
        public void SetUnit(Peltetix.SRRW.Engine.Unit unit)
        {
            if(!isInitialized) Init();

            Unit = unit;
        }

        /// <summary>
        /// Only stores the value and leaves Unit as it was, so a Unit set earlier still takes
        /// precedence over this UnitInfo in every refresh.
        /// </summary>
        public void SetUnit(Peltetix.SRRW.Engine.GameResults.UnitInfo unitInfo)
        {
            if(!isInitialized) Init();

            UnitInfo = unitInfo;
        }

        public void RefreshView()
        {
            if(!isInitialized) Init();

            // Either source counts; the no-unit root is shown only when both are null.
            bool hasDetails = (Unit != null || UnitInfo != null) ;

            unitDetailsRoot.SetActive(hasDetails);
            noUnitRoot.SetActive(!hasDetails);

            unitStatBars.SetVisible(hasDetails, 0f);

            RefreshPortrait();
            RefreshUnitLevel();
            RefreshUnitName();
            RefreshUnitClass();
            RefreshUnitStats();
            RefreshDeadIndicator();
            RefreshEquipment();
        }
        #region EQUIPMENT SLOT
        /// <summary>
        /// Works in two passes. The first pass enables and highlights the first empty cell of the
        /// given slot and disables all others. If no such cell is empty, the second pass takes the
        /// first cell of that slot even if it holds equipment. For example, with two matching cells
        /// where only the second is empty, the first pass picks the second. If nothing matches,
        /// every cell ends disabled and HighlightedCell is null.
        /// </summary>
        public void HighlightAndEnableEquipmentSlot(EquipmentSlotData slot)
        {
            bool didHighlight = false;

            //try to locate the exact slot first
            foreach(EquipmentCell cell in equipmentSlots)
            {
                // didHighlight stops a second matching empty cell from also being picked.
                if(cell.EquipmentSlot == slot && cell.IsEmpty && !didHighlight)
                {
                    cell.SetEnabled(true);
                    cell.Highlight(true);
                    HighlightedCell = cell;

                    didHighlight = true;
                }
                else
                {
                    cell.SetEnabled(false);
                }
            }

            //otherwise, locate the first slot to accept this equipment
            if(!didHighlight)
            {
                // Runs over every cell again, resetting the enabled state that the first pass set.
                foreach(EquipmentCell cell in equipmentSlots)
                {
                    if(cell.EquipmentSlot == slot && !didHighlight)
                    {
                        cell.SetEnabled(true);
                        cell.Highlight(true);
                        HighlightedCell = cell;

                        didHighlight = true;
                    }
                    else
                    {
                        cell.SetEnabled(false);
                    }
                }
            }

            if(!didHighlight) HighlightedCell = null;
        }

        public void UnhighlightAndEnableAllEquipmentSlots(bool doEnable)
        {
            foreach(EquipmentCell cell in equipmentSlots)
            {
                cell.SetEnabled(doEnable);
                cell.Highlight(false);
            }
        }

        /// <summary>
        /// Only the four maximum values of the delta are passed to the stat bars.
        /// </summary>
        public void ShowStatDeltas(bool doShow, Unit.UnitStatValues statDelta)
        {
            unitStatBars.ShowHealthDelta(doShow, statDelta.maxHealth);
            unitStatBars.ShowShieldDelta(doShow, statDelta.maxShields);
            unitStatBars.ShowArmorDelta(doShow, statDelta.maxArmor);
            unitStatBars.ShowEnergyDelta(doShow, statDelta.maxEnergy);
        }
        #endregion
        #endregion


        #region INTERNAL
        /// <summary>
        /// With neither source set, the bars keep their last content; RefreshView has hidden them
        /// in that case.
        /// </summary>
        private void RefreshUnitStats()
        {
            if(Unit != null && unitStatBars != null)
            {
                unitStatBars.SetUnit(Unit);
                unitStatBars.UpdateView();
                unitStatBars.ShowText(UnitStatsList.TextMode.RemainingAndMax);
            }
            else if(UnitInfo != null && unitStatBars != null)
            {
                unitStatBars.SetUnit(UnitInfo);
                unitStatBars.UpdateView();
                unitStatBars.ShowText(UnitStatsList.TextMode.RemainingAndMax);
            }
        }

        private void RefreshPortrait()
        {
            if(portraitImage == null) return;

            if(Unit != null)
            {
                portraitImage.SetPortrait(Unit);
                portraitImage.gameObject.SetActive(true);
            }
            else if(UnitInfo != null)
            {
                portraitImage.SetPortrait(UnitInfo);
                portraitImage.gameObject.SetActive(true);
            }
            else
            {
                portraitImage.gameObject.SetActive(false);
            }
        }

        private void RefreshUnitLevel()
        {
            if(unitLevelText == null) return;

            if(Unit != null)
            {
                unitLevelText.text = Tools.GetPooledStringFromInt(Unit.CurrentLevel);
                unitLevelText.gameObject.SetActive(true);
            }
            else if(UnitInfo != null)
            {
                unitLevelText.text = Tools.GetPooledStringFromInt(UnitInfo.level);
                unitLevelText.gameObject.SetActive(true);
            }
            else
            {
                unitLevelText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// When neither source is set, the name text is left unchanged.
        /// </summary>
        private void RefreshUnitName()
        {
            if(unitNameText == null) return;

            if(Unit != null)
            {
                unitNameText.text = Unit.FullName;
            }
            else if(UnitInfo != null)
            {
                unitNameText.text = UnitInfo.GetFullName(Game);
            }
        }

        private void RefreshUnitClass()
        {
            if(unitClassNameText == null) return;

            if(Unit != null)
            {
                unitClassNameText.text = Unit.UnitClassName;
            }
            else if(UnitInfo != null)
            {
                // For a results record, the class name is found through the unit ID: unit data,
                // then that unit's class data, then its localized name.
                UnitData unitData = Game.GetUnitData(UnitInfo.unitID);
                UnitClassData unitClass = Game.GetUnitClassData(unitData.unitClass);
                unitClassNameText.text = unitClass.GetLocalizedName(Game);
            }
        }

        private void RefreshDeadIndicator()
        {
            if(deadIndicator == null) return;

            if(Unit != null)
            {
                // Dead means health at or below zero; for example, a health of 0 shows the marker.
                // With neither source set, the marker keeps its state.
                deadIndicator.SetVisible(Unit.CurrentHealth <= 0);
            }
            else if(UnitInfo != null)
            {
                deadIndicator.SetVisible(UnitInfo.currentHealth <= 0);
            }
        }
        #endregion


        #region EQUIPMENT INTERNAL
        /// <summary>
        /// Equipment is shown only for a live Unit; for a UnitInfo or no unit, the cells keep what
        /// they showed before. Cells beyond the unit's slot count are hidden: four cells and a unit
        /// with three slots hide the fourth.
        /// </summary>
        private void RefreshEquipment()
        {
            if(Unit == null || equipmentSlots.Count == 0) return;

            for(int i = 0, n = equipmentSlots.Count; i < n; i++)
            {
                if(Unit.EquipmentSlots.Count > i)
                {
                    EquipmentCell cell = equipmentSlots[i];
                    // Passes the bar itself as the cell's controller, together with the slot index
                    // and the slot data.
                    cell.Configure(this, i, Unit.EquipmentSlots[i]);
                    cell.ShowEquipment(Unit.Equipment.GetEquipmentInSlot(i));
                    cell.SetVisible(true);
                }
                else equipmentSlots[i].SetVisible(false);
            }
        }
        #endregion


        #region IEQUIPMENT CALLBACKS
        /// <summary>
        /// Each controller callback forwards a non-null cell to its matching event and does nothing
        /// for null.
        /// </summary>
        public void EquipmentCellHighlighted(EquipmentCell cell, bool doHighlight)
        {
            if(cell != null)
            {
                OnEquipmentCellHighlighted(cell, doHighlight);
            }
        }

        public void EquipmentCellSelected(EquipmentCell cell, bool doSelect)
        {
            if(cell != null)
            {
                OnEquipmentCellSelected(cell, doSelect);
            }
        }

        public void EquipmentCellAlternateSelected(EquipmentCell cell)
        {
            if(cell != null)
            {
                // The alternate selection is raised as OnEquipmentRightClicked.
                OnEquipmentRightClicked(cell);
            }
        } 
        
        /// <summary>
        /// Buy and equip requests have empty bodies here, so they raise no event.
        /// </summary>
        public void BuyFromEquipmentCell(EquipmentCell cell) {}
        
        public void SellFromEquipmentCell(EquipmentCell cell)
        {
            if(cell != null)
            {
                // Sell and unequip requests always pass true as the event's flag.
                OnEquipmentCellSellButtonSelected(cell, true);
            }
        }

        public void EquipFromEquipmentCell(EquipmentCell cell) {}
        
        public void UnequipFromEquipmentCell(EquipmentCell cell)
        {
            if(cell != null)
            {
                OnEquipmentCellUnequipButtonSelected(cell, true);
            }
        }
        #endregion
    }
}
