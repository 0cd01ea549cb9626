/*
 * Lists grouped maneuvers against one enemy, one pooled cell per group, above a reward card.
 * Configure stores its arguments, hides every cell, sets the title, then configures and shows a
 * cell for each group in order, reusing hidden cells before cloning the template. The unlocked
 * indicator is shown when any group has a completed maneuver.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Panel that displays a list of camaraderie relationships and whether or not they are completed (or if the requirements are revealed).
    /// </summary>
    public class CombatManeuverPanel : AnimatingPanel
    {
        [Header("Maneuver Panel")]
        [SerializeField] private TextMeshProUGUI titleText = null;
        [SerializeField] private CombatManeuverPanelCell cellTemplate = null;
        [SerializeField] private CamaraderieCard cardReward = null;
        [SerializeField] private GameObject cardUnlockedIndicator = null;

        public IReadOnlyList<ICamaraderieManeuverConsolidation> ConsolidatedManeuvers { get; private set; } = null;
        public Unit EnemyUnit { get; private set; } = null;
        public ICard Card { get; private set; } = null;

        private List<CombatManeuverPanelCell> cells = new List<CombatManeuverPanelCell>();

        protected override void Init()
        {
            // The template is hidden so it is never one of the listed cells.
            cellTemplate.SetVisible(false, 0f);
            base.Init();
        }

        public void Configure(IReadOnlyList<ICamaraderieManeuverConsolidation> consolidatedManeuvers, Unit enemyUnit, ICard rewardCard)
        {
            if (!isInitialized)
            {
                Init();
            }

            ConsolidatedManeuvers = consolidatedManeuvers;
            EnemyUnit = enemyUnit;
            Card = rewardCard;

            // Hiding all cells first lets GetPooledCell reuse them from the start; cells beyond
            // the new count stay hidden.
            HideAllCells();

            // The localised title takes the enemy's full name as its first format argument; with
            // no enemy the title is blank.
            titleText.text = EnemyUnit != null ? string.Format(Game.GetUIString("camaraderieManeuverPanelTitle"), EnemyUnit.FullName) : string.Empty;

            // Stays false for an empty list, in which case no cells are shown and the indicator is
            // off.
            bool isCardUnlocked = false;
            for (int i = 0, n = ConsolidatedManeuvers.Count; i < n; i++)
            {
                CombatManeuverPanelCell newCell = GetPooledCell();
                newCell.Configure(ConsolidatedManeuvers[i]);
                newCell.SetVisible(true);

                if (ConsolidatedManeuvers[i].CompletedManeuver != null)
                {
                    isCardUnlocked = true;
                }
            }

            cardReward.Configure(Card);
            cardUnlockedIndicator.SetActive(isCardUnlocked);
        }

        private void HideAllCells()
        {
            for (int i = 0, n = cells.Count; i < n; i++)
            {
                cells[i].SetVisible(false, 0f);
            }
        }

        private CombatManeuverPanelCell GetPooledCell()
        {
            for (int i = 0, n = cells.Count; i < n; i++)
            {
                if (!cells[i].IsVisible)
                {
                    return cells[i];
                }
            }

            // Clones go beside the template and start hidden until Configure shows them.
            CombatManeuverPanelCell newInstance = Instantiate(cellTemplate, cellTemplate.transform.parent);
            newInstance.SetVisible(false, 0f);
            cells.Add(newInstance);
            return newInstance;
        }
    }
}
