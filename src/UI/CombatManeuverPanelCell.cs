/*
 * Lays out one maneuver as a left-to-right equation: an optional start-condition cell, two player
 * unit cells, an optional end-condition cell, and symbol cells between them. Either Configure
 * overload copies its source's units, UI tags, percentages and power categories into the same
 * private fields, then runs ResetView, UpdateStartCondition, UpdateUnits, UpdateEndCondition and
 * UpdateEquationSymbols in that order, so the drawing steps never depend on which source was
 * given. Every subcell call passes isRevealed along, leaving each subcell to decide how a hidden
 * requirement looks.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A cell in a CombatManeuverPanel
    /// </summary>
    public class CombatManeuverPanelCell : AnimatingPanel
    {
        [Header("Maneuver Cell")]
        [SerializeField] private CombatManeuverPanelCellUnitCell startConditionCell = null;
        [SerializeField] private CombatManeuverPanelCellUnitCell unit1Cell = null;
        [SerializeField] private CombatManeuverPanelCellUnitCell unit2Cell = null;
        [SerializeField] private CombatManeuverPanelCellUnitCell endConditionCell = null;

        [Space(8)]
        [SerializeField] private CombatManeuverPanelCellEquationCell startConditionEquationCell = null;
        [SerializeField] private CombatManeuverPanelCellEquationCell betweenUnitsEquationCell = null;
        [SerializeField] private CombatManeuverPanelCellEquationCell endConditionEquationCell = null;

        [Space(8)]
        [SerializeField] private GameObject successfulIndicator = null;

        /// <summary>
        /// At most one of these two is non-null after any Configure call, because each overload
        /// clears or nulls one of them.
        /// </summary>
        public ICamaraderieManeuver Maneuver { get; private set; } = null;
        public ICamaraderieManeuverConsolidation ConsolidatedManeuver { get; private set; } = null;

        /// <summary>
        /// Copied from the source and passed to every subcell call.
        /// </summary>
        private bool isRevealed = false;
        /// <summary>
        /// These stay null when configured from a consolidation, so the unit cells then receive
        /// null units.
        /// </summary>
        private Unit unit1 = null;
        private Unit unit2 = null;
        private Unit enemyUnit = null;

        /// <summary>
        /// String tags that pick which requirements the condition cells draw; a tag absent from the
        /// switches below draws nothing.
        /// </summary>
        private IReadOnlyList<string> UITagsStartingConditions = null;
        private IReadOnlyList<string> UITagsEndingConditions = null;

        /// <summary>
        /// Chooses the symbol between the two unit cells in UpdateEquationSymbols.
        /// </summary>
        private bool playerPowersInSequence = false;
        /// <summary>
        /// Percentages are cast to int when formatted, so their fractions are dropped.
        /// </summary>
        private float enemyHealthPercentAtStart = 0f;
        private float enemyShieldPercentAtStart = 0f;
        private float enemyHealthPercentDelta = 0f;
        private float enemyShieldPercentDelta = 0f;

        private PowerCategoryData playerPower1Category = null;
        private PowerCategoryData playerPower2Category = null;
        private PowerCategoryData enemyPowerCategory = null;


        public void Configure(ICamaraderieManeuverConsolidation maneuver)
        {
            if (!isInitialized)
            {
                Init();
            }

            // A null consolidation stops here, leaving the subcells as the previous call drew
            // them.
            ConsolidatedManeuver = maneuver;
            if (ConsolidatedManeuver == null)
            {
                return;
            }
            // A consolidation with a completed maneuver is drawn as that maneuver; the indicator
            // is shown after the call because that overload's ResetView hides it. That overload
            // also clears ConsolidatedManeuver, so afterwards only Maneuver is set.
            if (maneuver.CompletedManeuver != null)
            {
                Configure(maneuver.CompletedManeuver);
                ShowSuccessfulIndicator(true);
                return;
            }

            Maneuver = null;
            isRevealed = ConsolidatedManeuver.IsRevealed;
            unit1 = null;
            unit2 = null;
            // The enemy comes from the first grouped maneuver; with an empty list it is null, and
            // the start condition then draws no portrait.
            enemyUnit = ConsolidatedManeuver.Maneuvers.Count > 0 ? ConsolidatedManeuver.Maneuvers[0].EnemyUnit : null;
            UITagsStartingConditions = ConsolidatedManeuver.UITagsStartingConditions;
            UITagsEndingConditions = ConsolidatedManeuver.UITagsEndingConditions;
            playerPowersInSequence = ConsolidatedManeuver.PlayerPowersInSequence;

            enemyHealthPercentAtStart = ConsolidatedManeuver.EnemyHealthPercentAtStart;
            enemyShieldPercentAtStart = ConsolidatedManeuver.EnemyShieldPercentAtStart;

            enemyHealthPercentDelta = ConsolidatedManeuver.EnemyHealthPercentDelta;
            enemyShieldPercentDelta = ConsolidatedManeuver.EnemyShieldPercentDelta;

            playerPower1Category = ConsolidatedManeuver.PlayerPower1Category;
            playerPower2Category = ConsolidatedManeuver.PlayerPower2Category;
            enemyPowerCategory = ConsolidatedManeuver.EnemyPowerCategory;

            // ResetView runs first so a reused cell does not keep a success indicator from an
            // earlier configuration.
            ResetView();
            UpdateStartCondition();
            UpdateUnits();
            UpdateEndCondition();
            UpdateEquationSymbols();
        }

        public void Configure(ICamaraderieManeuver maneuver)
        {
            if (!isInitialized)
            {
                Init();
            }

            // A null maneuver returns before any other field or subcell changes.
            Maneuver = maneuver;
            if (Maneuver == null)
            {
                return;
            }

            ConsolidatedManeuver = null;
            isRevealed = Maneuver.IsRevealed;
            unit1 = Maneuver.PlayerUnit1;
            unit2 = Maneuver.PlayerUnit2;
            enemyUnit = Maneuver.EnemyUnit;
            UITagsStartingConditions = Maneuver.UITagsStartingConditions;
            UITagsEndingConditions = Maneuver.UITagsEndingConditions;
            playerPowersInSequence = Maneuver.PlayerPowersInSequence;

            enemyHealthPercentAtStart = Maneuver.EnemyHealthPercentAtStart;
            enemyShieldPercentAtStart = Maneuver.EnemyShieldPercentAtStart;

            enemyHealthPercentDelta = Maneuver.EnemyHealthPercentDelta;
            enemyShieldPercentDelta = Maneuver.EnemyShieldPercentDelta;

            playerPower1Category = Maneuver.PlayerPower1Category;
            playerPower2Category = Maneuver.PlayerPower2Category;
            enemyPowerCategory = Maneuver.EnemyPowerCategory;

            ResetView();
            UpdateStartCondition();
            UpdateUnits();
            UpdateEndCondition();
            UpdateEquationSymbols();
        }

        public void ShowSuccessfulIndicator(bool doShow)
        {
            successfulIndicator.SetActive(doShow);
        }

        private void ResetView()
        {
            ShowSuccessfulIndicator(false);
        }

        private void UpdateStartCondition()
        {
            CombatManeuverPanelCellUnitCell cell = startConditionCell;
            // Hiding subcomponents first lets the tag loop add only what this configuration needs.
            cell.HideAllSubcomponents();
            // With no start tags the cell stays hidden, and UpdateEquationSymbols hides the start
            // symbol to match.
            bool show = UITagsStartingConditions.Count > 0;
            cell.SetVisible(show);
            if (!show)
            {
                return;
            }

            // The enemy portrait is added before the requirement parts and is skipped when no
            // enemy is known.
            if (enemyUnit != null)
            {
                cell.ShowUnitPortrait(enemyUnit, false, isRevealed);
            }
            for (int i = 0, n = UITagsStartingConditions.Count; i < n; i++)
            {
                switch(UITagsStartingConditions[i])
                {
                    case "powerScheduled":
                        cell.ShowPowerCategoryIcon(enemyPowerCategory, isRevealed);
                        break;
                    case "healthPercentMinimum":
                        // A minimum such as enemyHealthPercentAtStart 49.9 shows as "> 49%", since
                        // the cast truncates.
                        cell.ShowRequirementIconAndText(UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH), UIColours.HEALTH_COLOUR, string.Format("> {0}%", (int)enemyHealthPercentAtStart), isRevealed);
                        break;
                    case "healthAtMax":
                        cell.ShowRequirementIconAndText(UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH), UIColours.HEALTH_COLOUR, string.Format("= 100%"), isRevealed);
                        break;
                    case "shieldPercentMinimum":
                        cell.ShowRequirementIconAndText(UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD), UIColours.SHIELD_COLOUR, string.Format("> {0}%", (int)enemyShieldPercentAtStart), isRevealed);
                        break;
                    case "shieldAtMax":
                        cell.ShowRequirementIconAndText(UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD), UIColours.SHIELD_COLOUR, string.Format("= 100%"), isRevealed);
                        break;
                    case "vulnerable":
                        // Text-only requirements pass a null icon and a white colour.
                        cell.ShowRequirementIconAndText(null, Color.white, Game.GetUIString("camaraderieManeuverPanelRequirementVulnerable"), isRevealed);
                        break;
                }
            }
        }

        private void UpdateUnits()
        {
            // Both unit cells are always shown, even when unit1 or unit2 is null after a
            // consolidation.
            unit1Cell.SetVisible(true);
            unit1Cell.HideAllSubcomponents();
            unit1Cell.ShowUnitPortrait(unit1, false, isRevealed);
            unit1Cell.ShowPowerCategoryIcon(playerPower1Category, isRevealed);

            unit2Cell.SetVisible(true);
            unit2Cell.HideAllSubcomponents();
            unit2Cell.ShowUnitPortrait(unit2, false, isRevealed);
            unit2Cell.ShowPowerCategoryIcon(playerPower2Category, isRevealed);
        }

        private void UpdateEndCondition()
        {
            CombatManeuverPanelCellUnitCell cell = endConditionCell;
            cell.HideAllSubcomponents();
            bool show = UITagsEndingConditions.Count > 0;
            cell.SetVisible(show);
            if (!show)
            {
                return;
            }

            // Several tags may add parts to the same cell, in list order.
            for (int i = 0, n = UITagsEndingConditions.Count; i < n; i++)
            {
                switch (UITagsEndingConditions[i])
                {
                    case "noHeroDeaths":
                        cell.ShowTextOnlyRequirement(Game.GetUIString("camaraderieManeuverPanelRequirementZeroHeroDeathsInRound"), isRevealed);
                        break;
                    case "healthDeltaPercent":
                        // Health and shield loss show the enemy portrait with the delta as a
                        // negative percentage; an enemyHealthPercentDelta of 25.6 gives "-25%".
                        cell.ShowUnitPortrait(enemyUnit, false, isRevealed);
                        cell.ShowRequirementIconAndText(UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH), UIColours.HEALTH_COLOUR, string.Format("-{0}%", (int)enemyHealthPercentDelta), isRevealed);
                        break;
                    case "shieldDeltaPercent":
                        cell.ShowUnitPortrait(enemyUnit, false, isRevealed);
                        cell.ShowRequirementIconAndText(UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD), UIColours.SHIELD_COLOUR, string.Format("-{0}%", (int)enemyShieldPercentDelta), isRevealed);
                        break;
                    case "enemyInterrupted":
                        cell.ShowUnitPortrait(enemyUnit, false, isRevealed);
                        // The enemy's power category joins the interrupt requirement only when
                        // revealed; unrevealed, only the portrait and text are added.
                        if (isRevealed)
                        {
                            cell.ShowPowerCategoryIcon(enemyPowerCategory, isRevealed);
                        }
                        cell.ShowRequirementIconAndText(null, Color.white, Game.GetUIString("camaraderieManeuverPanelRequirementInterrupted"), isRevealed);
                        break;
                    case "enemyKilled":
                        // The only portrait call in this method with true as its second argument.
                        cell.ShowUnitPortrait(enemyUnit, true, isRevealed);
                        cell.ShowRequirementIconAndText(null, Color.white, Game.GetUIString("camaraderieManeuverPanelRequirementKillSpecificEnemy"), isRevealed);
                        break;
                    case "enemiesKilled1":
                        // The three kill-count tags differ only in the count passed; unrevealed,
                        // each shows a text-only requirement with null text instead of the count.
                        if (isRevealed)
                        {
                            cell.ShowKillEnemiesRequirement(1);
                        }
                        else
                        {
                            cell.ShowTextOnlyRequirement(null, isRevealed);
                        }
                        break;
                    case "enemiesKilled2":
                        if (isRevealed)
                        {
                            cell.ShowKillEnemiesRequirement(2);
                        }
                        else
                        {
                            cell.ShowTextOnlyRequirement(null, isRevealed);
                        }
                        break;
                    case "enemiesKilled3":
                        if (isRevealed)
                        {
                            cell.ShowKillEnemiesRequirement(3);
                        }
                        else
                        {
                            cell.ShowTextOnlyRequirement(null, isRevealed);
                        }
                        break;
                }
            }
        }

        private void UpdateEquationSymbols()
        {
            // Each condition symbol is visible exactly when its condition cell is, so an empty
            // start or end tag list removes both the cell and its symbol.
            startConditionEquationCell.SetVisible(UITagsStartingConditions.Count > 0);
            // The start and end symbols are always set to leads-to, even while hidden.
            startConditionEquationCell.ConfigureForLeadsTo();

            betweenUnitsEquationCell.SetVisible(true);
            // Powers used in sequence join the two units with leads-to; otherwise they are joined
            // with addition.
            if (playerPowersInSequence)
            {
                betweenUnitsEquationCell.ConfigureForLeadsTo();
            }
            else
            {
                betweenUnitsEquationCell.ConfigureForAddition();
            }

            endConditionEquationCell.SetVisible(UITagsEndingConditions.Count > 0);
            endConditionEquationCell.ConfigureForLeadsTo();
        }
    }
}
