/*
 * Lists one hero cell for each unit that has bought at least one perk, and relays perk selection
 * and highlight from those cells as OnPerkSelected and OnPerkHighlighted. Callers set the units
 * with SetUnits and then call UpdateView. UpdateView rebuilds the pooled cells, sets IsEmpty and
 * shows the empty indicator when no unit qualified. Lookup helpers search the obtained cells to
 * map a perk to its cell and unit, a unit class to its selected perk, or a unit id to the cell
 * whose portrait should change. An optional input listener sets the continue button's confirm icon
 * and reacts to input scheme changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
    public class HeroPerkSelectPanel : AnimatingPanel
    {
        [SerializeField] private ObjectPool heroCellPool = null;
        [SerializeField] private GameObject emptyIndicator = null;

        [SerializeField] private NavigableButton continueButton = null;

        private GameInputListener inputListener;

        /// <summary>
        /// Empty default handlers let both events be raised without a null check.
        /// </summary>
        public event Action<HeroPerkSelectHeroCellPerk> OnPerkSelected = (HeroPerkSelectHeroCellPerk a) => { };
        public event Action<HeroPerkSelectHeroCellPerk, HeroPerkSelectHeroCellPerk> OnPerkHighlighted = (HeroPerkSelectHeroCellPerk a, HeroPerkSelectHeroCellPerk b) => { };

        public bool IsEmpty { get; private set; }
        public List<Unit> Units { get; private set; }
        public NavigableButton ContinueButton { get { return continueButton; } }

        protected override void Init()
        {
            base.Init();
        }

        public void SetInputListener(GameInputListener inputListener)
        {
            if (isInitialized == false)
            {
                Init();
            }

            // Unsubscribes from the previous listener before replacing it, so passing the same
            // listener twice still leaves only one subscription.
            if (this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;
            }

            this.inputListener = inputListener;

            if (this.inputListener != null)
            {
                continueButton.ConfigureInputIcon(this.inputListener, "UIConfirm");
                this.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;
                // Runs the handler once immediately to apply the current scheme.
                InputListener_OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
            }
        }

        public void SetUnits(List<Unit> units)
        {
            if (isInitialized == false)
            {
                Init();
            }

            Units = units;
        }

        public void UpdateView()
        {
            if (isInitialized == false)
            {
                Init();
            }

            heroCellPool.Clear<HeroPerkSelectHeroCell>();
            if (Units == null)
            {
                return;
            }

            foreach (Unit unit in Units)
            {
                // Stops at the first group that has a purchase (rank 0 or higher), so each
                // qualifying unit gets one cell and units with no purchases get none.
                foreach (string perkGroup in Game.GetAllHeroPerkGroupsForUnitClass(unit.UnitClassData.id))
                {
                    if (Game.GetLastPurchasedHeroPerkForGroup(unit.UnitClassData.id, perkGroup) >= 0)
                    {
                        HeroPerkSelectHeroCell heroCell = heroCellPool.Obtain<HeroPerkSelectHeroCell>();
                        heroCell.SetController(this);
                        heroCell.SetUnit(unit);
                        heroCell.UpdateView();
                        break;
                    }
                }
            }

            IsEmpty = heroCellPool.ObtainedCount == 0;
            emptyIndicator.SetActive(IsEmpty);
            UpdateContinueButtonVisibility();
        }

        /// <summary>
        /// Returns the first obtained cell whose displayed perks contain perkData, or null if no
        /// cell does.
        /// </summary>
        public HeroPerkSelectHeroCell GetHeroCellForPerk(HeroPerkData perkData)
        {
            if (isInitialized == false)
            {
                Init();
            }

            foreach (HeroPerkSelectHeroCell heroCell in heroCellPool.GetAllObtainedObjects<HeroPerkSelectHeroCell>())
            {
                if (heroCell.HeroPerkDataList.Contains(perkData))
                {
                    return heroCell;
                }
            }

            return null;
        }

        public Unit GetUnitForPerk(HeroPerkData perkData)
        {
            if (isInitialized == false)
            {
                Init();
            }

            // The null-conditional gives null when no cell holds the perk.
            return GetHeroCellForPerk(perkData)?.Unit;
        }

        /// <summary>
        /// Matches by unit class and returns the perk of the first matching cell. A null or empty
        /// class returns null.
        /// </summary>
        public HeroPerkData GetSelectedHeroPerkForUnit(string unitClass)
        {
            if (isInitialized == false)
            {
                Init();
            }

            if (string.IsNullOrEmpty(unitClass))
            {
                return null;
            }

            foreach (HeroPerkSelectHeroCell heroCell in heroCellPool.GetAllObtainedObjects<HeroPerkSelectHeroCell>())
            {
                if (heroCell.Unit != null && heroCell.Unit.UnitData.unitClass == unitClass)
                {
                    // The perk taken is the one on the cell group's first selected button.
                    return (heroCell.ButtonGroup.FirstSelectedButton as HeroPerkSelectHeroCellPerk).HeroPerkData;
                }
            }

            return null;
        }

        /// <summary>
        /// Only redraws the portrait and leaves the cell's stored PortraitUnit unchanged, so a
        /// later UpdateView on that cell shows the stored unit again; SetAndUpdateUnitPortrait also
        /// stores the new unit.
        /// </summary>
        public void UpdateUnitPortrait(string unitID, Unit unitForPortrait)
        {
            if (isInitialized == false)
            {
                Init();
            }

            foreach (HeroPerkSelectHeroCell heroCell in heroCellPool.GetAllObtainedObjects<HeroPerkSelectHeroCell>())
            {
                // Matches on the unit's id, not its class, and stops at the first match.
                if (heroCell.Unit.UnitData.id.Equals(unitID))
                {
                    heroCell.UpdatePortrait(unitForPortrait);
                    break;
                }
            }
        }

        public void SetAndUpdateUnitPortrait(string unitID, Unit unitForPortrait)
        {
            if (isInitialized == false)
            {
                Init();
            }

            foreach (HeroPerkSelectHeroCell heroCell in heroCellPool.GetAllObtainedObjects<HeroPerkSelectHeroCell>())
            {
                if (heroCell.Unit.UnitData.id.Equals(unitID))
                {
                    heroCell.SetPortraitUnit(unitForPortrait);
                    heroCell.UpdatePortrait(unitForPortrait);
                    break;
                }
            }
        }

        /// <summary>
        /// Tries the cells in pool order and stops at the first one whose group reports that it
        /// navigated to its default button.
        /// </summary>
        public void NavigateToDefaultButton()
        {
            if (isInitialized == false)
            {
                Init();
            }

            foreach (HeroPerkSelectHeroCell heroCell in heroCellPool.GetAllObtainedObjects<HeroPerkSelectHeroCell>())
            {
                if (heroCell.ButtonGroup.NavigateToDefaultButton())
                {
                    break;
                }
            }
        }

        public void OnHeroPerkCellSelected(HeroPerkSelectHeroCell heroCell, HeroPerkSelectHeroCellPerk perkCell)
        {
            if (perkCell != null)
            {
                OnPerkSelected(perkCell);
            }
        }

        public void OnHeroPerkCellHighlighted(HeroPerkSelectHeroCell heroCell, HeroPerkSelectHeroCellPerk oldHighlight, HeroPerkSelectHeroCellPerk currentHighlight)
        {
            OnPerkHighlighted(oldHighlight, currentHighlight);
        }

        /// <summary>
        /// Shows the continue button whatever the input scheme is.
        /// </summary>
        private void UpdateContinueButtonVisibility()
        {
            continueButton.SetVisible(true);
        }

        private void InputListener_OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
        {
            UpdateContinueButtonVisibility();
        }
    }
}
