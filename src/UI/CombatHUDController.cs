/*
 * Coordinates two kinds of per-unit combat HUD: a small HUD attached to each unit's actor on the
 * field, and a corner HUD held by either the player or the enemy squad panel. Configure registers
 * a unit in both places, keyed by its unit ID. Every later per-unit show, refresh, preview,
 * highlight or clear call looks that ID up in the field dictionary and in each squad panel, acts
 * on what it finds, and skips whatever is absent. Initialize gives both squad panels a reference
 * to this controller and starts the enemy panel hidden. The raise methods such as Inspect, Select
 * and Highlight only pass their arguments to the matching events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A GUI for combat.
    /// </summary>
    public class CombatHUDController : AnimatingPanel
    {
        // Serialized Fields

        // -------------------------------------------------------------------------------

        [Header("Corner HUDs")]
        [SerializeField] private SquadHUDPanel playerSquadHUDPanel;
        /// <summary>
        /// Corner slots for units whose position value is 6 or more, as chosen in
        /// ConfigureForCorners.
        /// </summary>
        [SerializeField] private SquadHUDPanel enemySquadHUDPanel;

        /// <summary>
        /// Navigation container for the corner HUD buttons; the TryNavigating methods move focus to
        /// a unit's effect button group through it.
        /// </summary>
        [SerializeField] NavigableButtonGroupCollection cornerHUDButtonCollection;

        // Properties

        // -------------------------------------------------------------------------------

        public NavigableButtonGroupCollection CornerHUDButtonCollection => cornerHUDButtonCollection;

        // Events

        public event Action<Engine.Combat.CombatUnit> OnUnitInspected = (a) => { };

        /// <summary>
        /// Every event here starts with an empty handler, so the raise methods below can invoke it
        /// without a null check even when nothing has subscribed.
        /// </summary>
        public event Action<Engine.Combat.CombatUnit> OnUnitSelected = (a) => { };

        public event Action<Engine.Combat.CombatUnit, bool> OnUnitHighlighted = (a, b) => { };

        public event Action<Engine.Combat.CombatUnitPower> OnInspectHudPower = (a) => { };

        public event Action<Engine.Combat.CombatUnitPower> OnCancelInspectHudPower = (a) => { };

        public event Action<Engine.Combat.CombatUnit> OnCancelScheduledPower = (a) => { };

        public event Action<CombatUnitHUDController, CombatHUDBuffCell, bool> OnEffectHighlighted = (a, b, c) => { };

        /// <summary>
        /// Raised after the enemy squad panel finishes its show animation, relayed through
        /// EnemyCornerHUDRoot_OnShowAnimationComplete.
        /// </summary>
        public event Action OnEnemyCornerHUDRootShowComplete = () => { };

        // Fields

        // -------------------------------------------------------------------------------

        // Maps the utilized unit to their active CombatUnitHUDController.
        private List<CombatUnitHUDController> unitControllersOnField = new List<CombatUnitHUDController>();
        /// <summary>
        /// Holds the same field HUDs as unitControllersOnField, indexed by unit ID. The list serves
        /// the bulk loops and the dictionary serves the per-unit lookups, so both must be changed
        /// together, as ConfigureForField, ClearHUD and ClearAllHUDs do.
        /// </summary>
        private Dictionary<string, CombatUnitHUDController> unitControllersOnFieldByUnitID = new Dictionary<string, CombatUnitHUDController>();
        
        // Public Methods

        // -------------------------------------------------------------------------------

        // Configuration.

        public void Initialize()
        {
            // Each call to Initialize adds this handler again, so calling it twice makes the
            // relayed event fire twice per show.
            enemySquadHUDPanel.OnShowAnimationComplete += EnemyCornerHUDRoot_OnShowAnimationComplete;

            // The enemy corner panel starts hidden; ShowAllEnemyCornerHUDs is what toggles the
            // panel itself later.
            enemySquadHUDPanel.SetVisible(false, 0);

            enemySquadHUDPanel.SetHUDController(this);
            playerSquadHUDPanel.SetHUDController(this);

            cornerHUDButtonCollection.RefreshGroupList();
        }

        public void Configure(Engine.Combat.CombatUnit unit, Engine.Combat.Position position, Graphics.UnitActor unitActor)
        {
            // Registers the unit's field HUD first, then its corner HUD; both steps key the unit
            // by unit.Unit.ID.
            ConfigureForField(unit, unitActor);

            ConfigureForCorners(unit, position);
        }

        public void ClearHUD(Engine.Combat.CombatUnit unit)
        {
            // Undoes what Configure did, in all three places; an ID that was never configured
            // passes through all three checks unchanged.
            var unitID = unit.Unit.ID;
            if (unitControllersOnFieldByUnitID.ContainsKey(unitID))
            {
                // The field HUD comes from the unit actor, so this controller hides it and drops
                // its references rather than destroying it.
                unitControllersOnFieldByUnitID[unitID].SetVisible(false);
                // The list removal reads the dictionary entry, so it has to happen before the
                // dictionary entry is removed on the next line.
                unitControllersOnField.Remove(unitControllersOnFieldByUnitID[unitID]);
                unitControllersOnFieldByUnitID.Remove(unitID);
            }

            if (playerSquadHUDPanel.HasHUD(unitID))
            {
                playerSquadHUDPanel.RemoveCombatUnit(unitID);
            }
            if (enemySquadHUDPanel.HasHUD(unitID))
            {
                enemySquadHUDPanel.RemoveCombatUnit(unitID);
            }
        }

        public void ClearAllHUDs()
        {
            // Hides each field HUD before both collections are emptied. Afterwards no field or
            // corner HUDs are registered until Configure runs again.
            for (int i = 0, count = unitControllersOnField.Count; i < count; ++i)
            {
                unitControllersOnField[i].SetVisible(false);
            }
            unitControllersOnField.Clear();
            unitControllersOnFieldByUnitID.Clear();

            playerSquadHUDPanel.RemoveAll();
            enemySquadHUDPanel.RemoveAll();
        }

        // Active Panel HUD Visibility.

        public void ShowFieldHUD(bool doShow, Engine.Combat.CombatUnit unit)
        {
            // Units without a registered field HUD are ignored.
            if (!unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                return;
            }

            var hud = unitControllersOnFieldByUnitID[unit.Unit.ID];
            // A show request gives way to ShouldRemainHidden, while a hide always applies: doShow
            // true with ShouldRemainHidden true gives SetVisible(false). The bulk show methods
            // below use the same rule.
            hud.SetVisible(doShow && !hud.ShouldRemainHidden);
        }

        public void ShowAllEnemyFieldHUDs(bool doShow)
        {
            foreach (var kvp in unitControllersOnField)
            {
                // Skips field HUDs with no unit and those whose unit is not an enemy; the player
                // version below filters on IsPlayerUnit instead.
                if (kvp.CombatUnit == null || !kvp.CombatUnit.IsEnemyUnit)
                {
                    continue;
                }

                kvp.SetVisible(doShow && !kvp.ShouldRemainHidden);
            }
        }

        public void ShowAllPlayerFieldHUDs(bool doShow)
        {
            foreach (var kvp in unitControllersOnField)
            {
                if (kvp.CombatUnit == null || !kvp.CombatUnit.IsPlayerUnit)
                {
                    continue;
                }

                kvp.SetVisible(doShow && !kvp.ShouldRemainHidden);
            }
        }

        public void ShowAllFieldHUDs(bool doShow)
        {
            foreach (var kvp in unitControllersOnField)
            {
                // Only HUDs without a unit are skipped, so units on both sides are affected.
                if (kvp.CombatUnit == null)
                {
                    continue;
                }

                kvp.SetVisible(doShow && !kvp.ShouldRemainHidden);
            }
        }

        public void ShowCornerHUD(bool doShow, Engine.Combat.CombatUnit unit)
        {
            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                var hud = playerSquadHUDPanel.GetHUD(unit.Unit.ID);
                hud.SetVisible(doShow && !hud.ShouldRemainHidden);
            }
        }

        public void ShowAllEnemyCornerHUDs(bool doShow)
        {
            // The enemy panel is toggled as a whole, then each enemy unit HUD in it.
            enemySquadHUDPanel.SetVisible(doShow);

            foreach (var kvp in enemySquadHUDPanel.GetAllHUDs())
            {
                if (kvp.CombatUnit == null || !kvp.CombatUnit.IsEnemyUnit)
                {
                    continue;
                }

                kvp.SetVisible(doShow && !kvp.ShouldRemainHidden);
            }
        }

        public void ShowAllPlayerCornerHUDs(bool doShow)
        {
            // Only the unit HUDs are toggled here; the player panel itself stays as it is.
            foreach (var kvp in playerSquadHUDPanel.GetAllHUDs())
            {
                if (kvp.CombatUnit == null || !kvp.CombatUnit.IsPlayerUnit)
                {
                    continue;
                }

                kvp.SetVisible(doShow && !kvp.ShouldRemainHidden);
            }
        }

        public void ShowAllCornerHUDs(bool doShow)
        {
            // Enemy side first, which also toggles the enemy panel, then the player side.
            ShowAllEnemyCornerHUDs(doShow);
            ShowAllPlayerCornerHUDs(doShow);
        }

        public void ShowCornerHUDText(bool doShow, Engine.Combat.CombatUnit unit)
        {
            // Both panels are checked, and whichever holds the unit's corner HUD has its text
            // toggled.
            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).ShowText(doShow);
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).ShowText(doShow);
            }
        }

        public void ShowAllCornerHUDText(bool doShow)
        {
            // Unlike the visibility methods, text is toggled for every HUD that has a unit, with
            // no side filter and no ShouldRemainHidden check.
            foreach (var kvp in playerSquadHUDPanel.GetAllHUDs())
            {
                if (kvp.CombatUnit == null)
                {
                    continue;
                }
                kvp.ShowText(doShow);
            }
            foreach (var kvp in enemySquadHUDPanel.GetAllHUDs())
            {
                if (kvp.CombatUnit == null)
                {
                    continue;
                }
                kvp.ShowText(doShow);
            }
        }

        // Active Unit Target Preview.

        public void ShowPowerEstimatedResultsPreview(Engine.Combat.CombatUnit unit, Engine.Combat.CombatUnitPower.EstimatedResults estimatedResults)
        {
            // The field HUD always receives the preview, but a corner HUD only receives it when
            // both its squad panel and the HUD itself are visible.
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].EnableDamagePreview(true, estimatedResults);
            }

            if (playerSquadHUDPanel.IsVisible && playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                var hud = playerSquadHUDPanel.GetHUD(unit.Unit.ID);
                if (hud.IsVisible)
                {
                    hud.EnableDamagePreview(true, estimatedResults);
                }
            }
            if (enemySquadHUDPanel.IsVisible && enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                var hud = enemySquadHUDPanel.GetHUD(unit.Unit.ID);
                if (hud.IsVisible)
                {
                    hud.EnableDamagePreview(true, estimatedResults);
                }
            }
        }

        public void HidePowerEstimatedResultsPreview(Engine.Combat.CombatUnit unit)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                // Hiding skips the visibility checks used when showing, so a preview is cleared
                // even if the panel or HUD was hidden after it was shown.
                unitControllersOnFieldByUnitID[unit.Unit.ID].EnableDamagePreview(false, default(Engine.Combat.CombatUnitPower.EstimatedResults));
            }

            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).EnableDamagePreview(false, default(Engine.Combat.CombatUnitPower.EstimatedResults));
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).EnableDamagePreview(false, default(Engine.Combat.CombatUnitPower.EstimatedResults));
            }
        }

        public void HideAllPowerEstimatedResultsPreviews()
        {
            // Clears previews on every field and corner HUD, with no unit or side filter.
            foreach (var kvp in unitControllersOnField)
            {
                kvp.EnableDamagePreview(false, default(Engine.Combat.CombatUnitPower.EstimatedResults));
            }

            foreach (var kvp in playerSquadHUDPanel.GetAllHUDs())
            {
                kvp.EnableDamagePreview(false, default(Engine.Combat.CombatUnitPower.EstimatedResults));
            }

            foreach (var kvp in enemySquadHUDPanel.GetAllHUDs())
            {
                kvp.EnableDamagePreview(false, default(Engine.Combat.CombatUnitPower.EstimatedResults));
            }
        }

        // Unit Reaction Previews.

        public void ShowAllFieldHUDReactions(bool doShow)
        {
            foreach (var kvp in unitControllersOnField)
            {
                kvp.ShowAllReactions(doShow);
            }
        }

        public void ShowOverwatchReactionOnField(Engine.Combat.CombatUnit unit, bool doShow)
        {
            // Each OnField reaction method forwards only to the unit's field HUD and does nothing
            // when the unit has no field HUD.
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].ShowOverwatchReaction(doShow);
            }
        }

        public void ShowReturnFireReactionOnField(Engine.Combat.CombatUnit unit, bool doShow)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].ShowReturnFireReaction(doShow);
            }
        }

        public void ShowReflectDamageReactionOnField(Engine.Combat.CombatUnit unit, bool doShow)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].ShowReflectDamageReaction(doShow);
            }
        }

        public void ShowGuardedReactionOnField(Engine.Combat.CombatUnit unit, bool doShow)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].ShowGuardedReaction(doShow);
            }
        }

        public void ShowStunnedReactionOnField(Engine.Combat.CombatUnit unit, bool doShow)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].ShowStunnedReaction(doShow);
            }
        }

        public void ShowVulnerabilityReactionOnField(Engine.Combat.CombatUnit unit, Engine.Vulnerability vulnerability)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].ShowVulnerabilityReaction(vulnerability);
            }
        }

        public void HideAllVulnerabilityReactionsOnField()
        {
            foreach (var kvp in unitControllersOnField)
            {
                kvp.HideAllVulnerabilityReactions();
            }
        }

        // Interactable.

        public void EnableAllHUDInteractable(bool isInteractable)
        {
            // Field HUDs first, then the corner HUDs of both panels.
            EnableAllFieldHUDInteractable(isInteractable);
            EnableAllCornerHUDInteractable(isInteractable);
        }

        public void EnableAllFieldHUDInteractable(bool isInteractable)
        {
            for (int i = 0, count = unitControllersOnField.Count; i < count; ++i)
            {
                unitControllersOnField[i].EnableInteractable(isInteractable);
            }
        }

        public void EnableAllCornerHUDInteractable(bool isInteractable)
        {
            foreach (var kvp in playerSquadHUDPanel.GetAllHUDs())
            {
                kvp.EnableInteractable(isInteractable);
            }
            foreach (var kvp in enemySquadHUDPanel.GetAllHUDs())
            {
                kvp.EnableInteractable(isInteractable);
            }
        }

        public void EnableCornerHUDMouseCancelButton(bool doEnable)
        {
            // Applies to every corner HUD on both sides, with no unit filter.
            foreach (var kvp in playerSquadHUDPanel.GetAllHUDs())
            {
                kvp.EnableMouseCancelPowerButton(doEnable);
            }
            foreach (var kvp in enemySquadHUDPanel.GetAllHUDs())
            {
                kvp.EnableMouseCancelPowerButton(doEnable);
            }
        }

        // Refreshing Individual Unit HUDs.

        public void RefreshUnitHUDControllers(Engine.Combat.CombatUnit unit)
        {
            // Runs the six per-stat refreshes in turn. Each of them updates the field HUD and
            // whichever corner panel holds the unit.
            RefreshUnitHUDControllersHealth(unit);
            RefreshUnitHUDControllersArmor(unit);
            RefreshUnitHUDControllersShields(unit);
            RefreshUnitHUDControllersEnergy(unit);
            RefreshUnitHUDControllersInterruptDamage(unit);
            RefreshUnitHUDControllersEffects(unit);
        }

        public void RefreshUnitHUDControllersHealth(Engine.Combat.CombatUnit unit)
        {
            // Same three-way lookup used by each per-stat refresh: field dictionary, then player
            // panel, then enemy panel, skipping absent entries.
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].RefreshHealth();
            }

            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).RefreshHealth();
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).RefreshHealth();
            }
        }

        public void RefreshUnitHUDControllersArmor(Engine.Combat.CombatUnit unit)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].RefreshArmor();
            }

            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).RefreshArmor();
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).RefreshArmor();
            }
        }

        public void RefreshUnitHUDControllersShields(Engine.Combat.CombatUnit unit)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].RefreshShield();
            }

            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).RefreshShield();
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).RefreshShield();
            }
        }

        public void RefreshUnitHUDControllersEnergy(Engine.Combat.CombatUnit unit)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].RefreshEnergy();
            }

            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).RefreshEnergy();
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).RefreshEnergy();
            }
        }

        public void RefreshUnitHUDControllersInterruptDamage(Engine.Combat.CombatUnit unit)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].RefreshInterrupt();
            }

            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).RefreshInterrupt();
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).RefreshInterrupt();
            }
        }

        public void RefreshUnitHUDControllersEffects(Engine.Combat.CombatUnit unit)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                unitControllersOnFieldByUnitID[unit.Unit.ID].RefreshEffects();
            }

            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).RefreshEffects();
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).RefreshEffects();
            }
        }

        // Power Selection Preview.

        public void RefreshUnitPowerDisplayUsingPreviewMode(Engine.Combat.CombatUnit unit, Engine.Combat.CombatUnitPower power)
        {
            if (unitControllersOnFieldByUnitID.ContainsKey(unit.Unit.ID))
            {
                // power?.Power?.Power yields null when power or its inner Power is null, so a
                // missing power reaches the HUDs as null rather than throwing here.
                unitControllersOnFieldByUnitID[unit.Unit.ID].RefreshPowerDisplayUsingPreviewMode(power?.Power?.Power);
            }

            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                playerSquadHUDPanel.GetHUD(unit.Unit.ID).RefreshPowerDisplayUsingPreviewMode(power?.Power?.Power);
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                enemySquadHUDPanel.GetHUD(unit.Unit.ID).RefreshPowerDisplayUsingPreviewMode(power?.Power?.Power);
            }
        }

        // Player Squad Focus.

        public void ShowPlayerSquadFocus(bool doShow)
        {
            // Squad focus exists only on the player panel, so these focus methods never touch the
            // enemy side.
            playerSquadHUDPanel.ShowSquadFocus(doShow);
        }

        public void RefreshPlayerSquadFocus(int current, int max, int reserved = 0)
        {
            // reserved defaults to 0, so callers with no reserved focus can pass just current and
            // max.
            playerSquadHUDPanel.SetSquadFocus(current, max, reserved);
        }

        public void ShowPlayerSquadFocusPreview(bool doShow, int previewCurrent = 0, int previewMax = 0, int previewReserved = 0)
        {
            // When doShow is false, callers can omit the preview values, which then default to 0.
            playerSquadHUDPanel.EnableSquadFocusPreview(doShow, previewCurrent, previewMax, previewReserved);
        }

        public void PlayNewSquadPointAcquiredAnimation()
        {
            playerSquadHUDPanel.PlayNewSquadPointAcquiredAnimation();
        }

        public void PlayNewSquadPointsAcquiredAnimation(int amount)
        {
            playerSquadHUDPanel.PlayNewSquadPointsAcquiredAnimation(amount);
        }

        // Highlighting.

        public void HighlightCornerHUD(bool doHighlight, Engine.Combat.CombatUnit unit)
        {
            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                var hud = playerSquadHUDPanel.GetHUD(unit.Unit.ID);
                // Text visibility follows the highlight state, so unhighlighting also hides text
                // that ShowCornerHUDText may have shown.
                hud.ShowHighlightedState(doHighlight);
                hud.ShowText(doHighlight);
            }
            if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                var hud = enemySquadHUDPanel.GetHUD(unit.Unit.ID);
                hud.ShowHighlightedState(doHighlight);
                hud.ShowText(doHighlight);
            }
        }

        public void HighlightAllCornerHUDs(bool doHighlight)
        {
            foreach (var kvp in playerSquadHUDPanel.GetAllHUDs())
            {
                kvp.ShowHighlightedState(doHighlight);
                kvp.ShowText(doHighlight);
            }
            foreach (var kvp in enemySquadHUDPanel.GetAllHUDs())
            {
                kvp.ShowHighlightedState(doHighlight);
                kvp.ShowText(doHighlight);
            }
        }

        // Interactable.

        public void Inspect(Engine.Combat.CombatUnit unit)
        {
            // These raise methods do no work of their own; each passes its arguments straight to
            // the matching event.
            OnUnitInspected(unit);
        }

        public void Select(Engine.Combat.CombatUnit unit)
        {
            OnUnitSelected(unit);
        }

        public void Highlight(Engine.Combat.CombatUnit unit, bool doHighlight)
        {
            OnUnitHighlighted(unit, doHighlight);
        }

        public void InspectHudPower(Engine.Combat.CombatUnitPower power)
        {
            OnInspectHudPower(power);
        }

        public void CancelInspectHudPower(Engine.Combat.CombatUnitPower power)
        {
            OnCancelInspectHudPower(power);
        }

        public void CancelScheduledPower(Engine.Combat.CombatUnit unit)
        {
            OnCancelScheduledPower(unit);
        }

        public void HighlightEffect(CombatUnitHUDController hud, CombatHUDBuffCell cell, bool doHighlight)
        {
            OnEffectHighlighted(hud, cell, doHighlight);
        }

        public bool IsAStatusEffectShowing()
        {
            // Checks corner HUDs only, player side first, and returns true at the first HUD
            // reporting a shown status effect; field HUDs are not consulted.
            foreach (var kvp in playerSquadHUDPanel.GetAllHUDs())
            {
                if (kvp.IsAStatusEffectShowing())
                {
                    return true;
                }
            }

            foreach (var kvp in enemySquadHUDPanel.GetAllHUDs())
            {
                if (kvp.IsAStatusEffectShowing())
                {
                    return true;
                }
            }

            return false;
        }

        public bool TryNavigatingToUnitStatusEffect(Engine.Combat.CombatUnit unit)
        {
            bool didNavigate = false;

            // The player panel is checked first, and the enemy panel is tried only when the player
            // panel has no HUD for this ID. The result is whatever NavigateTo returns, or false
            // when neither panel has the unit.
            if (playerSquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                didNavigate = cornerHUDButtonCollection.NavigateTo(playerSquadHUDPanel.GetHUD(unit.Unit.ID).EffectButtonGroup);
            }
            else if (enemySquadHUDPanel.HasHUD(unit.Unit.ID))
            {
                didNavigate = cornerHUDButtonCollection.NavigateTo(enemySquadHUDPanel.GetHUD(unit.Unit.ID).EffectButtonGroup);
            }

            return didNavigate;
        }

        public bool TryNavigatingToPlayerUnitStatusEffect()
        {
            foreach (var kvp in playerSquadHUDPanel.GetAllHUDs())
            {
                var didNavigate = false;

                // Walks the player corner HUDs in GetAllHUDs order and returns true at the first
                // one whose effect group accepts navigation. HUDs without a player unit are passed
                // over, and false means no HUD accepted.
                if (kvp.CombatUnit != null && kvp.CombatUnit.IsPlayerUnit)
                {
                    didNavigate = cornerHUDButtonCollection.NavigateTo(kvp.EffectButtonGroup);
                }


                if (didNavigate)
                {
                    return true;
                }
            }

            return false;
        }

        public bool TryNavigatingToEnemyUnitStatusEffect()
        {
            foreach (var kvp in enemySquadHUDPanel.GetAllHUDs())
            {
                var didNavigate = false;

                // Same search as the player version, over the enemy panel and enemy units.
                if (kvp.CombatUnit != null && kvp.CombatUnit.IsEnemyUnit)
                {
                    didNavigate = cornerHUDButtonCollection.NavigateTo(kvp.EffectButtonGroup);
                }

                if (didNavigate)
                {
                    return true;
                }
            }

            return false;
        }

        // Private Methods

        // -------------------------------------------------------------------------------

        private void ConfigureForField(Engine.Combat.CombatUnit unit, Graphics.UnitActor unitActor)
        {
            // The field HUD is taken from the actor's UI rather than created here, so the actor
            // and this controller refer to the same HUD.
            var unitHUD = unitActor.UI.MiniCombatHUD;

            unitControllersOnField.Add(unitHUD);

            unitHUD.SetController(this);
            unitHUD.SetUnit(unit);

            // Runs after SetController and SetUnit so the refresh has both in place.
            unitHUD.RefreshView();

            // Indexer assignment replaces any existing entry for the ID instead of throwing, as
            // Add would.
            unitControllersOnFieldByUnitID[unit.Unit.ID] = unitHUD;
        }

        private void ConfigureForCorners(Engine.Combat.CombatUnit unit, Engine.Combat.Position position)
        {
            // The remainder picks the slot and the range picks the side. Position 3 goes to player
            // slot 3; position 8 goes to enemy slot 2, since 8 % 6 is 2 and 8 is not below 6.
            int positionSlotIndex = (int)position % 6;
            SquadHUDPanel squadPanel = ((int)position < 6) ? playerSquadHUDPanel : enemySquadHUDPanel;
            squadPanel.AddCombatUnit(unit, positionSlotIndex);
        }

        private void EnemyCornerHUDRoot_OnShowAnimationComplete()
        {
            // Passes the enemy panel's callback on to OnEnemyCornerHUDRootShowComplete
            // subscribers.
            OnEnemyCornerHUDRootShowComplete();
        }
    }
}
