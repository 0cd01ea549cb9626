/*
 * Fills a popup that announces a relationship unlock between two units. Configure stores the
 * unlock, hides every section, then fills portraits, affection text and meter, and the trait,
 * combo and progeny sections in that order. Trait and progeny rows come from small pools of cloned
 * template cells in which any hidden cell counts as free, so HideAll is what returns them. The
 * three sections share one portraits root, and the last section present decides whether portraits
 * show.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Public entry points call Init when isInitialized is false, so they work before the panel's
    /// own setup has run.
    /// </summary>
    public class CamaraderieUnlockPanel : AnimatingPanel
    {
        public ICamaraderieUnlock Unlock { get; private set; }

        public NavigableButtonGroup ButtonGroup
        {
            get { return buttonGroup; }
        }

        public NavigableButton MouseCloseButton
        {
            get { return mouseCloseButton; }
        }

        #region Unlock Panel View Variables
        /// <summary>
        /// Turned on by the trait and progeny sections and turned off by the combo section.
        /// </summary>
        [Header("Unlock Panel")]
        [SerializeField]
        private GameObject portraitsRoot;
        [SerializeField]
        private UnitPortrait unit1Portrait;
        [SerializeField]
        private UnitPortrait unit2Portrait;
        [SerializeField]
        private TextMeshProUGUI relationshipRevealText;
        [SerializeField]
        private TextMeshProUGUI relationshipStatusText;
        [SerializeField]
        private CamaraderieUnitAffectionMeter affectionMeter;
        [SerializeField]
        private NavigableButtonGroup buttonGroup;
        [SerializeField]
        private NavigableButton mouseCloseButton;
        [SerializeField]
        private NavigableButton closePanelPrompt;
        #endregion

        #region Combo Panel View Variables
        [Header("Combo Unlock")]
        [SerializeField]
        private GameObject comboUnlockRoot;
        [SerializeField]
        private CombatPowerDescriptionCell powerDescriptionPanel;
        [SerializeField]
        private ObjectPool effectDescriptionPanelPool;
        #endregion
        #region Trait Unlock Panel View Variables
        [Header("Trait Unlock")]
        [SerializeField]
        private GameObject traitUnlockRoot;
        [SerializeField]
        private GameObject unit1TraitUnlockRoot;
        [SerializeField]
        private GameObject unit2TraitUnlockRoot;
        /// <summary>
        /// Hidden in Init and cloned for every trait row; it is never added to traitCells, so it is
        /// never handed out as a row.
        /// </summary>
        [SerializeField]
        private BasicInfoCell traitTemplate;
        /// <summary>
        /// Every trait row cloned so far; rows are reused, not destroyed, so the list grows only to
        /// the most rows ever shown at once.
        /// </summary>
        private List<BasicInfoCell> traitCells = new List<BasicInfoCell>();
        #endregion

        #region Progeny Panel View Variables
        [Header("Progeny Unlock")]
        [SerializeField]
        private GameObject progenyUnlockRoot;
        [SerializeField]
        private CamaraderieProgenyUnlockCell progenyCellTemplate;
        private List<CamaraderieProgenyUnlockCell> progenyCells = new List<CamaraderieProgenyUnlockCell>();
        #endregion

        #region Unlock Methods

        /// <summary>
        /// Hiding both templates before the base setup keeps them from ever showing as rows
        /// themselves.
        /// </summary>
        protected override void Init()
        {
            traitTemplate.SetVisible(false, 0f);
            progenyCellTemplate.SetVisible(false, 0f);

            base.Init();
        }

        public void Configure(ICamaraderieUnlock unlock)
        {
            if(!isInitialized)
            {
                Init();
            }

            // The unlock is stored before the null check, so a null argument clears the previous
            // unlock and leaves every section hidden.
            this.Unlock = unlock;

            HideAll();

            if(Unlock == null)
            {
                return;
            }

            // Reordering the three section calls below changes which section's portrait setting
            // wins.
            UpdatePortraits();
            UpdateAffectionInfo();

            UpdateTraitUnlocks();
            UpdateComboUnlocks();
            UpdateProgenyUnlocks();
        }

        public void SetInputListener(GameInputListener inputListener)
        {
            if(!isInitialized)
            {
                Init();
            }

            closePanelPrompt.ConfigureInputIcon(inputListener, "UIConfirm");
        }

            #endregion

            #region Show/Hide Methods

        /// <summary>
        /// Hides every pooled trait and progeny row, empties the effect pool and deactivates the
        /// three section roots, so each configure starts from an empty layout.
        /// </summary>
        private void HideAll()
        {
            ShowAllTraitCells(false);
            ShowAllProgenyCells(false);
            effectDescriptionPanelPool.Clear<CombatEffectDescriptionCell>();

            comboUnlockRoot.SetActive(false);
            traitUnlockRoot.SetActive(false);
            progenyUnlockRoot.SetActive(false);
        }

        #endregion

        #region Panel Update Methods
        private void UpdatePortraits()
        {
            if(Unlock == null)
            {
                return;
            }

            unit1Portrait.SetPortrait(Unlock.FirstUnit);
            unit2Portrait.SetPortrait(Unlock.SecondUnit);
        }

        private void UpdateAffectionInfo()
        {
            if(Unlock == null)
            {
                return;
            }

            // The localized template receives the first unit's full name as argument 0 and the
            // second's as argument 1.
            relationshipRevealText.text = string.Format(Game.GetUIString("camaraderieAchievementUnlockedRelationshipStatusReveal"), Unlock.FirstUnit.FullName, Unlock.SecondUnit.FullName);

            // The status text uses only the current affection, while the meter also needs the
            // pair's maximum.
            int affection = Game.GetAffection(Unlock.FirstUnit, Unlock.SecondUnit);
            int maxAffection = Game.GetMaximumPossibleAffection(Unlock.FirstUnit, Unlock.SecondUnit);

            relationshipStatusText.text = UIStrings.GetRelationshipStatus(Game, affection);

            affectionMeter.ShowProgressText(UnitStatsList.TextMode.RemainingAndMax);
            affectionMeter.ConfigureAchievements(true, Game.GetAffectionAchievementIntervals(Unlock.FirstUnit, Unlock.SecondUnit), maxAffection);
            affectionMeter.UpdateView(affection, maxAffection);
        }

        private void UpdateTraitUnlocks()
        {
            if(Unlock == null)
            {
                return;
            }

            // The section shows when either unit has at least one trait; a null list counts as
            // empty.
            traitUnlockRoot.SetActive((Unlock.FirstUnitTraits != null && Unlock.FirstUnitTraits.Count > 0) || (Unlock.SecondUnitTraits != null && Unlock.SecondUnitTraits.Count > 0));

            if(!traitUnlockRoot.activeSelf)
            {
                return;
            }

            portraitsRoot.SetActive(true);

            // Each unit's column shows only for a non-empty list, e.g. two traits for the first
            // unit and none for the second shows just the first column.
            unit1TraitUnlockRoot.SetActive(Unlock.FirstUnitTraits != null && Unlock.FirstUnitTraits.Count > 0);
            unit2TraitUnlockRoot.SetActive(Unlock.SecondUnitTraits != null && Unlock.SecondUnitTraits.Count > 0);

            if(Unlock.FirstUnitTraits != null)
            {
                foreach(Trait t in Unlock.FirstUnitTraits)
                {
                    // The cell is made visible before the next request, because the pool hands out
                    // any cell that is not visible; it then moves from the template's parent into
                    // this unit's column.
                    var cell = GetPooledTraitCell();
                    cell.Transform.SetParent(unit1TraitUnlockRoot.transform);
                    cell.SetVisible(true);

                    // If no category data comes back, the null-conditionals pass null for both the
                    // icon name and the colour.
                    TraitCategoryData categoryData = Game.GetTraitCategoryData(t.TraitData.category);
                    cell.SetView(t.Name, t.Description, GameController.UIAtlasController.GetTraitSprite(categoryData?.icon), categoryData?.colour);
                }
            }

            if(Unlock.SecondUnitTraits != null)
            {
                foreach(Trait t in Unlock.SecondUnitTraits)
                {
                    var cell = GetPooledTraitCell();
                    cell.Transform.SetParent(unit2TraitUnlockRoot.transform);
                    cell.SetVisible(true);

                    TraitCategoryData categoryData = Game.GetTraitCategoryData(t.TraitData.category);
                    cell.SetView(t.Name, t.Description, GameController.UIAtlasController.GetTraitSprite(categoryData?.icon), categoryData?.colour);
                }
            }
        }

        private void UpdateComboUnlocks()
        {
            if(Unlock == null)
            {
                return;
            }

            // Only the first combo in the list is displayed, even when more are present.
            comboUnlockRoot.SetActive(Unlock.Combos != null && Unlock.Combos.Count > 0);

            if(!comboUnlockRoot.activeSelf)
            {
                return;
            }

            // A progeny section configured afterwards turns the portraits back on.
            portraitsRoot.SetActive(false);

            var power = Unlock.Combos[0].ComboPower;

            // The description cell needs the first unit's own UnitPower, so the combo power is
            // matched by data id; with no match the section stays active and no effect rows are
            // added.
            foreach(UnitPower unitPower in Unlock.FirstUnit.Powers)
            {
                if(unitPower.Power.PowerData.id == power.PowerData.id)
                {
                    powerDescriptionPanel.SetPower(unitPower);
                    powerDescriptionPanel.UpdateView();
                    powerDescriptionPanel.SetVisible(true);
                    UpdateEffectDescriptionPanels(unitPower);
                    return;
                }
            }
        }

        private void UpdateEffectDescriptionPanels(UnitPower unitPower)
        {
            // Clearing first keeps rows from an earlier power from remaining; a null power leaves
            // the pool empty.
            effectDescriptionPanelPool.Clear<CombatEffectDescriptionCell>();

            if(unitPower == null)
            {
                return;
            }

            var effectList = unitPower.EffectsApplied;

            // Rows are appended in four groups, default, ally, source, critical, with the last
            // argument true only for each group's first row: two default and one source effect
            // give three rows flagged true, false, true.
            for(int i = 0, count = effectList.Count; i < count; i++)
            {
                var cell = effectDescriptionPanelPool.Obtain<CombatEffectDescriptionCell>();
                cell.SetEffect(effectList[i], CombatEffectDescriptionCell.EffectType.Default, i == 0);
                cell.UpdateView();
            }
            effectList = unitPower.AllyEffectsApplied;
            for(int i = 0, count = effectList.Count; i < count; i++)
            {
                var cell = effectDescriptionPanelPool.Obtain<CombatEffectDescriptionCell>();
                cell.SetEffect(effectList[i], CombatEffectDescriptionCell.EffectType.Ally, i == 0);
                cell.UpdateView();
            }
            effectList = unitPower.SourceEffectsApplied;
            for(int i = 0, count = effectList.Count; i < count; i++)
            {
                var cell = effectDescriptionPanelPool.Obtain<CombatEffectDescriptionCell>();
                cell.SetEffect(effectList[i], CombatEffectDescriptionCell.EffectType.Source, i == 0);
                cell.UpdateView();
            }
            effectList = unitPower.CriticalEffects;
            for(int i = 0, count = effectList.Count; i < count; i++)
            {
                var cell = effectDescriptionPanelPool.Obtain<CombatEffectDescriptionCell>();
                cell.SetEffect(effectList[i], CombatEffectDescriptionCell.EffectType.Critical, i == 0);
                cell.UpdateView();
            }
        }

        private void UpdateProgenyUnlocks()
        {
            if(Unlock == null)
            {
                return;
            }

            // The section shows when the unlock lists at least one unit; null counts as empty.
            progenyUnlockRoot.SetActive(Unlock.Units != null && Unlock.Units.Count > 0);

            if(!progenyUnlockRoot.activeSelf)
            {
                return;
            }

            portraitsRoot.SetActive(true);

            foreach(UnitData unit in Unlock.Units)
            {
                // The cell must be visible before the next request, or the pool would return it
                // again.
                var cell = GetPooledProgenyCell();
                cell.SetUnit(unit);
                cell.SetVisible(true);
                cell.UpdateView();
            }
        }
        #endregion
        private bool IsUnlockObtained(Combo combo)
        {
            if(Unlock == null)
            {
                return false;
            }

            foreach(var power in Unlock.FirstUnit.Powers)
            {
                if(power.IsComboPower && power.Combo == combo)
                {
                    return true;
                }
            }

            return false;
        }
        #region Pooling Methods

        /// <summary>
        /// Hiding is how rows go back to the pool.
        /// </summary>
        private void ShowAllTraitCells(bool doShow)
        {
            foreach(BasicInfoCell cell in traitCells)
            {
                cell.SetVisible(doShow, 0f);
            }
        }

        /// <summary>
        /// Returns the first row that is not visible, otherwise clones the template under the
        /// template's parent and records the clone; callers move it into the right column.
        /// </summary>
        private BasicInfoCell GetPooledTraitCell()
        {
            foreach(BasicInfoCell cell in traitCells)
            {
                if(!cell.IsVisible)
                {
                    return cell;
                }
            }

            BasicInfoCell newCell = Object.Instantiate(traitTemplate, traitTemplate.transform.parent);
            traitCells.Add(newCell);
            return newCell;
        }

        private void ShowAllProgenyCells(bool doShow)
        {
            foreach(CamaraderieProgenyUnlockCell cell in progenyCells)
            {
                cell.SetVisible(doShow, 0f);
            }
        }

        /// <summary>
        /// Returns the first hidden progeny cell or a new clone, which stays under the template's
        /// parent.
        /// </summary>
        private CamaraderieProgenyUnlockCell GetPooledProgenyCell()
        {
            foreach(CamaraderieProgenyUnlockCell cell in progenyCells)
            {
                if(!cell.IsVisible)
                {
                    return cell;
                }
            }

            CamaraderieProgenyUnlockCell newCell = Object.Instantiate(progenyCellTemplate, progenyCellTemplate.transform.parent);
            progenyCells.Add(newCell);
            return newCell;
        }

        #endregion
    }
}
