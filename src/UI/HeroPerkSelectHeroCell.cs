/*
 * Shows one hero's portrait and, for each perk group of the hero's class, the perk at the last
 * purchased rank as a pooled perk button. The owning HeroPerkSelectPanel is set through
 * SetController, and the cell forwards its button group's selection and highlight changes to it.
 * The unit whose perks are listed (Unit) and the unit drawn in the portrait (PortraitUnit) are
 * kept apart: SetUnit sets both, while SetPortraitUnit changes only the portrait. HeroPerkDataList
 * mirrors the perks on display, so the panel can find which cell holds a given perk.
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
    public class HeroPerkSelectHeroCell : AnimatingPanel
    {
        [Header("Hero Cell")]

        [SerializeField] private UnitPortrait unitPortrait = null;
        [SerializeField] private ObjectPool perkPool = null;
        [SerializeField] private NavigableButtonGroup buttonGroup = null;

        /// <summary>
        /// Null until SetController is called; until then the group events are dropped.
        /// </summary>
        private HeroPerkSelectPanel controller;

        public Unit Unit { get; private set; }
        public Unit PortraitUnit { get; private set; }

        public List<HeroPerkData> HeroPerkDataList { get; private set; } = new List<HeroPerkData>();

        public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }

        protected override void Init()
        {
            buttonGroup.OnFirstSelectedButtonChanged += ButtonGroup_OnFirstSelectedButtonChanged;
            buttonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;

            base.Init();
        }

        public void SetController(HeroPerkSelectPanel controller)
        {
            if (isInitialized == false)
            {
                Init();
            }

            this.controller = controller;
        }

        public void SetUnit(Unit unit)
        {
            if (isInitialized == false)
            {
                Init();
            }

            this.Unit = unit;
            this.PortraitUnit = unit;
        }

        public void SetPortraitUnit(Unit unit)
        {
            if (isInitialized == false)
            {
                Init();
            }

            this.PortraitUnit = unit;
        }

        /// <summary>
        /// Rebuilds the perk buttons. With no unit the pool is emptied and nothing else changes, so
        /// the portrait and HeroPerkDataList keep their previous contents.
        /// </summary>
        public void UpdateView()
        {
            if (isInitialized == false)
            {
                Init();
            }

            perkPool.Clear<HeroPerkSelectHeroCellPerk>();
            if (this.Unit == null)
            {
                return;
            }

            UpdatePortrait(this.PortraitUnit);
            HeroPerkDataList.Clear();
            foreach (string perkGroup in Game.GetAllHeroPerkGroupsForUnitClass(this.Unit.UnitClassData.id))
            {
                List<HeroPerkData> perkDataList = Game.GetHeroPerkListForGroup(this.Unit.UnitClassData.id, perkGroup);
                int lastPurchasedRank = Game.GetLastPurchasedHeroPerkForGroup(this.Unit.UnitClassData.id, perkGroup);
                // A group with no purchase (rank below zero) or with a rank past the end of its
                // list gets no button. For example, rank 2 picks the third perk in the group's
                // list.
                if (lastPurchasedRank >= 0 && lastPurchasedRank < perkDataList.Count)
                {
                    HeroPerkSelectHeroCellPerk perk = perkPool.Obtain<HeroPerkSelectHeroCellPerk>();
                    HeroPerkDataList.Add(perkDataList[lastPurchasedRank]);
                    perk.SetHeroPerkData(perkDataList[lastPurchasedRank]);
                    perk.UpdateView();

                    // ObtainedCount is 1 only for the first perk added in this rebuild, so that
                    // perk starts selected.
                    if (perkPool.ObtainedCount == 1)
                    {
                        perk.Select(true);
                    }
                }
            }

            buttonGroup.RefreshButtonList();
        }

        public void UpdatePortrait(Unit portraitUnit)
        {
            if (isInitialized == false)
            {
                Init();
            }

            unitPortrait.SetPortrait(portraitUnit);
        }

        private void ButtonGroup_OnFirstSelectedButtonChanged(NavigableButtonGroup group, NavigableButton oldSelection, NavigableButton newSelection)
        {
            // Only selections that land on a perk button are forwarded.
            if (controller != null && newSelection != null && newSelection is HeroPerkSelectHeroCellPerk)
            {
                controller.OnHeroPerkCellSelected(this, newSelection as HeroPerkSelectHeroCellPerk);
            }
        }

        private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup group, NavigableButton oldHighlight, NavigableButton currentHighlight)
        {
            if (controller != null)
            {
                // Either argument becomes null here when the highlight is not on a perk button.
                controller.OnHeroPerkCellHighlighted(this, oldHighlight as HeroPerkSelectHeroCellPerk, currentHighlight as HeroPerkSelectHeroCellPerk);
            }
        }
    }
}
