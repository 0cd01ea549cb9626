/*
 * Shows one unit power as a stack of panels: a main description cell, a cell for the powers it
 * activates, and one effect cell per applied effect. Callers pass the power with SetPower and then
 * call UpdateView, which refreshes the three parts in that order from the stored UnitPower. Effect
 * cells are cloned from a hidden template under the same parent and reused. Each refresh first
 * hides all of them, and GetPooledEffectPanel hands out the first hidden one, so cells appear in
 * the order the effects are listed.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class PowerInfoPanels : AnimatingPanel
    {
        #region PROPERTIES
        /// <summary>
        /// The power being shown. When SetPower receives the secondary unit of a combo power, this
        /// holds the linked power found through FindComboLink instead of the argument.
        /// </summary>
        public Peltetix.SRRW.Engine.UnitPower UnitPower { get; private set; }
        public NavigableScrollRect ScrollRect => scrollRect;
        #endregion

        #region FIELDS
        [Header("Power Info Panels")]
        [SerializeField] private CombatPowerDescriptionCell powerDescriptionPanel;
        [SerializeField] private CombatEnablesPowerDescriptionCell enablesPowerDescriptionPanel;
        [SerializeField] private CombatEffectDescriptionCell effectDescriptionPanelTemplate;
        [SerializeField] private NavigableScrollRect scrollRect;

        /// <summary>
        /// Pool of cloned effect cells; it only grows, and a cell's visibility marks whether it is
        /// in use during the current refresh.
        /// </summary>
        private List<CombatEffectDescriptionCell> effectPanels = new List<CombatEffectDescriptionCell>();
        #endregion


        #region ABSTRACT && OVERRIDES
        protected override void Init()
        {
            // The template is hidden with no animation and is only used as the source for
            // Instantiate, so it never appears as an effect row itself.
            effectDescriptionPanelTemplate.SetVisible(false, 0f);

            base.Init();
        }
        #endregion


        #region API
        public void SetPower(Peltetix.SRRW.Engine.UnitPower power)
        {
            // Lazy initialisation lets SetPower run before the panel has set itself up.
            if(!isInitialized) Init();

            // For the secondary unit of a combo power, the description is taken from its combo
            // link instead. Both checks read members of power, so a null argument throws here.
            if(power.IsComboPower && power.IsSecondaryComboUnit()) power = power.FindComboLink();

            UnitPower = power;
        }

        /// <summary>
        /// Reads only UnitPower, so SetPower must come first for anything to be shown.
        /// </summary>
        public void UpdateView()
        {
            if(!isInitialized) Init();

            UpdatePowerDescriptionPanel();
            UpdateEnablesPowerDescriptionPanel();
            UpdateEffectDescriptionPanels();
        }
        #endregion


        #region INTERNAL
        /// <summary>
        /// With no power this returns at once and leaves the cell as it was.
        /// </summary>
        private void UpdatePowerDescriptionPanel()
        {
            if(UnitPower == null) return;

            if(UnitPower != null)
            {
                powerDescriptionPanel.SetPower(UnitPower);
                powerDescriptionPanel.UpdateView();
                powerDescriptionPanel.SetVisible(true);
            }
            else
            {
                powerDescriptionPanel.SetVisible(false);
            }
        }

        /// <summary>
        /// Shows the cell only if the power activates at least one power not flagged hideFromUI.
        /// For example, two activated powers that are both hidden leave showPanel false and hide
        /// the cell. With no power it returns early and leaves the cell unchanged.
        /// </summary>
        private void UpdateEnablesPowerDescriptionPanel()
        {
            if(UnitPower == null) return;

            if(UnitPower.ActivatesPowersOnUse.Count > 0)
            {
                bool showPanel = false;

                // Stops at the first power that is not hidden, since one is enough to show the
                // cell.
                foreach(Peltetix.SRRW.Engine.Power power in UnitPower.ActivatesPowersOnUse)
                {
                    if(!power.PowerData.hideFromUI)
                    {
                        showPanel = true;
                        break;
                    }
                }

                if(showPanel)
                {
                    enablesPowerDescriptionPanel.SetPower(UnitPower);
                    enablesPowerDescriptionPanel.UpdateView();
                    enablesPowerDescriptionPanel.SetVisible(true);
                }
                else
                {
                    enablesPowerDescriptionPanel.SetVisible(false);
                }
            }
            else
            {
                enablesPowerDescriptionPanel.SetVisible(false);
            }
        }

        /// <summary>
        /// Rebuilds the effect cells in four groups, in this order: applied (Default), ally,
        /// source, then critical. The last SetEffect argument is true only for the first effect of
        /// each group. For example, two applied effects and one ally effect give the flags true,
        /// false, true.
        /// </summary>
        private void UpdateEffectDescriptionPanels()
        {
            if(UnitPower != null)
            {
                // Hiding every pooled cell first makes GetPooledEffectPanel hand cells out again
                // from the start. Cells left over from a longer previous list stay hidden.
                EnableAllEffectPanels(false);

                Engine.GameElementCollection<Engine.Effect> effects = UnitPower.EffectsApplied;
                for(int i = 0, n = effects.Count; i < n; i++)
                {
                    CombatEffectDescriptionCell panel = GetPooledEffectPanel();
                    panel.SetEffect(effects[i], CombatEffectDescriptionCell.EffectType.Default, i == 0);
                    panel.UpdateView();
                    // Making the cell visible is what takes it out of the pool for the next
                    // GetPooledEffectPanel call. Without it, every effect would be written into
                    // the same cell.
                    panel.SetVisible(true);
                }

                effects = UnitPower.AllyEffectsApplied;
                for(int i = 0, n = effects.Count; i < n; i++)
                {
                    CombatEffectDescriptionCell panel = GetPooledEffectPanel();
                    panel.SetEffect(effects[i], CombatEffectDescriptionCell.EffectType.Ally, i == 0);
                    panel.UpdateView();
                    panel.SetVisible(true);
                }
                
                effects = UnitPower.SourceEffectsApplied;
                for(int i = 0, n = effects.Count; i < n; i++)
                {
                    CombatEffectDescriptionCell panel = GetPooledEffectPanel();
                    panel.SetEffect(effects[i], CombatEffectDescriptionCell.EffectType.Source, i == 0);
                    panel.UpdateView();
                    panel.SetVisible(true);
                }

                effects = UnitPower.CriticalEffects;
                for(int i = 0, n = effects.Count; i < n; i++)
                {
                    CombatEffectDescriptionCell panel = GetPooledEffectPanel();
                    panel.SetEffect(effects[i], CombatEffectDescriptionCell.EffectType.Critical, i == 0);
                    panel.UpdateView();
                    panel.SetVisible(true);
                }

            }
            else
            {
                EnableAllEffectPanels(false);
            }
        }

        /// <summary>
        /// Sets every pooled cell's visibility with no animation; the calls in this class always
        /// pass false.
        /// </summary>
        private void EnableAllEffectPanels(bool doEnable)
        {
            for(int i = 0, j = effectPanels.Count; i < j; i++)
            {
                effectPanels[i].SetVisible(doEnable, 0f);
            }
        }

        /// <summary>
        /// Returns the first cell whose IsVisible is false. When every cell is in use, it clones
        /// the template under the template's parent and adds the clone to the pool. The caller
        /// makes the returned cell visible.
        /// </summary>
        private CombatEffectDescriptionCell GetPooledEffectPanel()
        {
            for(int i = 0, n = effectPanels.Count; i < n; i++)
            {
                if(!effectPanels[i].IsVisible)
                {
                    return effectPanels[i];
                }
            }

            CombatEffectDescriptionCell panel = Instantiate(effectDescriptionPanelTemplate, effectDescriptionPanelTemplate.transform.parent);
            effectPanels.Add(panel);

            return panel;
        }

        #endregion
    }
}
