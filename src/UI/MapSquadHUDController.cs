/*
 * Drives two map squad HUDs, one for the player's squad and one for an enemy squad, choosing
 * between them by the squad's IsPlayerSquad flag. ShowSquadHUD records the squad, and
 * UpdateSquadHUDHealthBars later refreshes whichever HUD that recorded squad selects. Damage
 * previews go to each unit HUD from a dictionary keyed by unit ID. Every public method runs Init
 * first when the panel is not yet initialized, so calls may arrive before the panel's own setup.
 */
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapSquadHUDController : AnimatingPanel
    {
        [Header("Map Squad HUDs")]
        [SerializeField] private SquadHUDPanel playerSquadHUD = null;
        [SerializeField] private SquadHUDPanel enemySquadHUD = null;

        /// <summary>
        /// Last squad passed to ShowSquadHUD. A null argument leaves it unchanged, and it decides
        /// which HUD UpdateSquadHUDHealthBars refreshes.
        /// </summary>
        public Squad Squad { get; private set; }

        public bool IsPlayerSquadHUDShowing { get { return playerSquadHUD.IsVisible; } }
        public bool IsEnemySquadHUDShowing { get { return enemySquadHUD.IsVisible; } }

        protected override void Init()
        {
            // Both HUDs start hidden with a zero duration before the base initialization runs.
            playerSquadHUD.SetVisible(false, 0.0f);
            enemySquadHUD.SetVisible(false, 0.0f);

            base.Init();
        }

        public void ShowSquadHUD(Squad squad)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (squad == null) { return; }

            Squad = squad;

            // Only the HUD for the squad's side is shown; the other one keeps whatever visibility
            // it had.
            if (squad.IsPlayerSquad)
            {
                playerSquadHUD.ConfigureForSquad(squad);
                // The player HUD shows squad focus as the player's current focus resource against
                // the player squad's limit. Its unit HUDs are made non-interactive, so on the map
                // it only displays.
                playerSquadHUD.SetSquadFocus(Game.PlayerResources[Game.SquadFocusResourceType], Game.PlayerSquad.SquadFocusLimit, 0);
                playerSquadHUD.ShowSquadFocus(true);
                playerSquadHUD.EnableAllHUDInteractable(false);
                playerSquadHUD.SetVisible(true);
            }
            else
            {
                enemySquadHUD.ConfigureForSquad(squad);
                enemySquadHUD.SetVisible(true);
            }
        }

        public void UpdateSquadHUDHealthBars()
        {
            if (!isInitialized)
            {
                Init();
            }

            if (Squad == null) { return; }

            if(Squad.IsPlayerSquad)
            {
                playerSquadHUD.UpdateHUDHealthBars();
            }
            else
            {
                enemySquadHUD.UpdateHUDHealthBars();
            }
        }

        public void HideAll()
        {
            if (!isInitialized)
            {
                Init();
            }

            playerSquadHUD.SetVisible(false);
            enemySquadHUD.SetVisible(false);
        }

        public void ShowDamageEstimatesForPlayerHUD(bool doShow, Dictionary<string, CombatUnitPower.EstimatedResults> estimatedEnemySquadDamageByUnit = null)
        {
            if (!isInitialized)
            {
                Init();
            }

            ShowDamageEstimatesForSquadHUD(doShow, estimatedEnemySquadDamageByUnit, playerSquadHUD);
        }

        public void ShowDamageEstimatesForEnemyHUD(bool doShow, Dictionary<string, CombatUnitPower.EstimatedResults> estimatedEnemySquadDamageByUnit = null)
        {
            if (!isInitialized)
            {
                Init();
            }

            ShowDamageEstimatesForSquadHUD(doShow, estimatedEnemySquadDamageByUnit, enemySquadHUD);
        }

        private void ShowDamageEstimatesForSquadHUD(bool doShow, Dictionary<string, CombatUnitPower.EstimatedResults> estimatedEnemySquadDamageByUnit, SquadHUDPanel squadHUD)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Each unit HUD either gets its estimate or has the preview switched off with an empty
            // result, so a unit with no entry is cleared rather than left showing stale numbers.
            foreach (CombatUnitHUDController hud in squadHUD.GetAllHUDs())
            {
                // When doShow is true the dictionary is read, so callers must pass one then. With
                // doShow false the short-circuit skips it and the null default is fine.
                if (doShow && hud.Unit != null && estimatedEnemySquadDamageByUnit.ContainsKey(hud.Unit.ID))
                {
                    hud.EnableDamagePreview(true, estimatedEnemySquadDamageByUnit[hud.Unit.ID]);
                }
                else
                {
                    hud.EnableDamagePreview(false, new CombatUnitPower.EstimatedResults());
                }
            }
        }
    }
}
