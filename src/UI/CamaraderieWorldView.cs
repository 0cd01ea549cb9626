/*
 * Connects the camaraderie screen to the units standing in the world. SetSquad builds a map from
 * each living squad unit to its world actor, and every other method works through that map to
 * drive outlines, disabled tints, mini HUD bars and previews, reaction panels and speech bubbles.
 * Units missing from the map are skipped silently, so SetSquad has to run before SetStartingState
 * or the HUD methods have anything to act on. Two further maps remember which reaction panels were
 * last shown, so the hide methods touch only those.
 */
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Graphics;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CamaraderieWorldView : AnimatingPanel
    {
        public Squad Squad { get; private set; }

        #region World View Variables
        [Header("World View")]
        [SerializeField]
        private Canvas canvas;
        [SerializeField]
        private CamaraderieUnitTargetingController targetingController;
        [SerializeField]
        private CamaraderieUnitAffectionMetersController affectionMetersController;
        [SerializeField]
        private CombatTextController textController;

        /// <summary>
        /// Filled only by SetSquad; it holds just units with health above zero whose actor could be
        /// found.
        /// </summary>
        private Dictionary<Unit, UnitActor> unitActorsByUnit = new Dictionary<Unit, UnitActor>();

        /// <summary>
        /// Panels turned on by the last ShowReactions call, keyed by the reacting unit; the map
        /// below does the same for ShowAffectionReactions.
        /// </summary>
        private Dictionary<Unit, CamaraderieUnitReactionPanel> reactionPanelsByUnit = new Dictionary<Unit, CamaraderieUnitReactionPanel>();
        private Dictionary<Unit, CamaraderieUnitReactionPanel> affectionReactionPanelsByUnit = new Dictionary<Unit, CamaraderieUnitReactionPanel>();

        public CamaraderieUnitTargetingController TargetingController
        {
            get { return targetingController; }
        }
        public CamaraderieUnitAffectionMetersController AffectionMetersController
        {
            get { return affectionMetersController; }
        }
        public CombatTextController TextController
        {
            get { return textController; }
        }
        public Camera EventCamera
        {
            get { return canvas.worldCamera; }
        }
        #endregion

        #region World View Methods
        public void SetSquad(Squad squad)
        {
            if(!isInitialized)
            {
                Init();
            }

            this.Squad = squad;

            // The old map is dropped first, so units from a previous squad stop receiving updates.
            unitActorsByUnit.Clear();
            foreach(Unit unit in Squad.GetAvailableUnits())
            {
                // Units at zero or negative health get no actor, and so no outline, HUD or
                // reaction.
                if(unit.CurrentHealth <= 0)
                {
                    continue;
                }

                UnitActor actor = null;
                // With no world context controller no actors are found and the map stays empty.
                if(WorldContextController != null)
                {
                    actor = WorldContextController.GetUnitActor(unit.ID, false);
                }

                if(actor != null)
                {
                    unitActorsByUnit[unit] = actor;
                }
            }
        }

        public void SetStartingState()
        {
            if(!isInitialized)
            {
                Init();
            }

            // Meters get this view first; HUDs are then bound to their units before being
            // refreshed, and everything is hidden last, so the screen opens with configured but
            // invisible HUDs.
            affectionMetersController.SetWorldView(this);
            affectionMetersController.ShowAllMeters(false);

            ConfigureMiniHUDs();
            UpdateAllMiniHUDs();
            textController.ResetCombatTexts();

            targetingController.SetVisible(false, 0f);

            HideAllReactions();
            HideAllAffectionReactions();
            ShowAllMiniHUDs(false);
        }

        /// <summary>
        /// Hides every world overlay the view manages; the actor map is kept, so all of it can be
        /// shown again without calling SetSquad.
        /// </summary>
        public void HideAll()
        {
            targetingController.SetVisible(false);
            affectionMetersController.ShowAllMeters(false);
            HideAllReactions();
            HideAllAffectionReactions();
            ShowAllMiniHUDs(false);
            HideAllSpeechBubbles();
            HideAllOutlines();
        }

        public UnitActor GetUnitActor(Unit unit)
        {
            // Returns null for any unit not in the map: dead, without an actor, or not in the last
            // squad set. A null unit throws, because Dictionary.ContainsKey rejects null keys.
            if(unitActorsByUnit.ContainsKey(unit))
            {
                return unitActorsByUnit[unit];
            }

            return null;
        }

        public UnitActorUI GetUnitActorUI(Unit unit)
        {
            UnitActor actor = GetUnitActor(unit);
            if(actor != null)
            {
                return actor.UI;
            }

            return null;
        }

        // Board Interactions

        public void EnableOutline(bool doEnable, Unit unit, UnitActor.OutlineType outlineType)
        {
            // Units not in the map are ignored.
            if(unitActorsByUnit.ContainsKey(unit))
            {
                unitActorsByUnit[unit].EnableOutline(doEnable, outlineType, UnitActor.OutlineType.EnemyTarget);
            }
        }

        public void HideAllOutlines()
        {
            foreach(UnitActor actor in unitActorsByUnit.Values)
            {
                actor.EnableOutline(false, UnitActor.OutlineType.EnemyTarget, UnitActor.OutlineType.EnemyTarget);
            }
        }

        public void SetAllUnitActorDisabledTints(bool doEnable, List<Unit> nonTintedTargets = null)
        {
            // All tints are cleared first, so calling with doEnable false or a null list leaves
            // every actor untinted.
            foreach(UnitActor unitActor in unitActorsByUnit.Values)
            {
                unitActor.SetDisabledTint(false);
            }

            if(doEnable && nonTintedTargets != null)
            {
                // Every mapped unit not in nonTintedTargets is tinted: with A, B and C mapped and
                // nonTintedTargets holding B, A and C get the tint.
                List<Unit> tintedUnits = new List<Unit>();
                foreach(Unit unit in unitActorsByUnit.Keys)
                {
                    if(!nonTintedTargets.Contains(unit) && !tintedUnits.Contains(unit))
                    {
                        tintedUnits.Add(unit);
                    }
                }

                foreach(Unit unit in tintedUnits)
                {
                    unitActorsByUnit[unit].SetDisabledTint(true);
                }
            }
        }

        // HUD and Meters
        public void UpdateAllMiniHUDs()
        {
            // Refreshes each mapped unit's HUD; ConfigureMiniHUDs must have bound the units first.
            foreach(UnitActor actor in unitActorsByUnit.Values)
            {
                actor.UI.MiniCombatHUD.RefreshView();
            }
        }

        public void ShowAllMiniHUDs(bool doShow)
        {
            foreach(UnitActor actor in unitActorsByUnit.Values)
            {
                actor.UI.MiniCombatHUD.SetVisible(doShow);
            }
        }

        public void ShowMiniHUDPreviews(ICardResults potentialResults)
        {
            // A null set changes nothing; previews from earlier calls are not cleared here, only
            // by HideAllMiniHUDPreviews.
            if(potentialResults == null)
            {
                return;
            }

            foreach(ITargetedResult result in potentialResults.Results)
            {
                // Targets without a mapped actor get no preview.
                if(unitActorsByUnit.ContainsKey(result.Target))
                {
                    CombatUnitHUDController bars = unitActorsByUnit[result.Target].UI.MiniCombatHUD;
                    // Energy change is energy gain plus energy damage added together, while
                    // armour, health and shields map one to one.
                    var estimatedResults = new CombatUnitPower.EstimatedResults
                    {
                        armorDelta = result.RepairArmor,
                        healthDelta = result.HealHealth,
                        energyDelta = result.EnergyGain + result.EnergyDamage,
                        shieldDelta = result.GainShields
                    };
                    bars.EnableDamagePreview(true, estimatedResults);
                }
            }
        }

        public IEnumerator AnimateMiniHUDToPreviewValues(Unit unit, float time = 0.3f)
        {
            // The null check comes first because ContainsKey throws on null; for null or unmapped
            // units the coroutine ends without yielding anything.
            if(unit != null && unitActorsByUnit.ContainsKey(unit))
            {
                CombatUnitHUDController bars = unitActorsByUnit[unit].UI.MiniCombatHUD;
                yield return bars.AnimateBarsToPreviews(time, true);
            }
        }

        public void HideAllMiniHUDPreviews()
        {
            foreach(UnitActor actor in unitActorsByUnit.Values)
            {
                actor.UI.MiniCombatHUD.EnableDamagePreview(false, default);
            }
        }

        public void ConfigureMiniHUDs(bool showEffects = false)
        {
            if(!isInitialized)
            {
                Init();
            }

            foreach(Unit unit in unitActorsByUnit.Keys)
            {
                UnitActor actor = unitActorsByUnit[unit];
                // showEffects applies to every HUD alike; SetStartingState uses the default false.
                actor.UI.MiniCombatHUD.SetUnit(unit);
                actor.UI.MiniCombatHUD.ShowEffects(showEffects);
            }
        }

        // Unit Reactions

        public void ShowReactions(IReadOnlyList<ICardResults> reactions)
        {
            // Panels from the previous call are hidden and forgotten before the new set is shown.
            HideAllReactions();

            reactionPanelsByUnit.Clear();

            if(reactions == null)
            {
                return;
            }

            foreach(ICardResults result in reactions)
            {
                // Reactions whose source has no actor UI are skipped; a source appearing twice is
                // configured twice on its actor's panel, the later result last.
                UnitActorUI ui = GetUnitActorUI(result.Source);
                if(ui == null)
                {
                    continue;
                }
                CamaraderieUnitReactionPanel reactionPanel = ui.CamaraderieReactionPanel;
                reactionPanelsByUnit[result.Source] = reactionPanel;
                reactionPanel.SetVisible(true);
                reactionPanel.ConfigureForCardReaction(result);
            }
        }

        public void HideAllReactions()
        {
            foreach(CamaraderieUnitReactionPanel reactionPanel in reactionPanelsByUnit.Values)
            {
                reactionPanel.SetVisible(false);
            }
        }

        public void ShowAffectionReactions(ISelectingTargetState selectingTargetState)
        {
            HideAllAffectionReactions();

            affectionReactionPanelsByUnit.Clear();

            // selectingTargetState and its current hand are read without checks, so neither may be
            // null.
            Unit sourceUnit = selectingTargetState.CurrentHand.Unit;
            int requiredAffection = selectingTargetState.SelectedCardRequiredAffection;

            foreach(Unit unit in selectingTargetState.AffectionRestrictedUnits)
            {
                // Skips the hand's own unit and any unit already meeting the requirement: with 3
                // required, a unit at affection 2 gets a panel and one at 3 does not.
                if(sourceUnit == unit || requiredAffection <= Game.GetAffection(sourceUnit, unit))
                {
                    continue;
                }

                UnitActorUI ui = GetUnitActorUI(unit);
                if(ui == null)
                {
                    continue;
                }
                CamaraderieUnitReactionPanel reactionPanel = ui.CamaraderieAffectionReactionPanel;
                affectionReactionPanelsByUnit[unit] = reactionPanel;
                reactionPanel.SetVisible(true);
                // The panel is given the required affection and the pair's maximum possible
                // affection.
                reactionPanel.ConfigureForNeedsStrongerRelationship(requiredAffection, Game.GetMaximumPossibleAffection(sourceUnit, unit));
            }
        }

        public void HideAllAffectionReactions()
        {
            foreach(CamaraderieUnitReactionPanel reactionPanel in affectionReactionPanelsByUnit.Values)
            {
                reactionPanel.SetVisible(false);
            }
        }
        #endregion

        #region Speech Bubbles
        public void HideAllSpeechBubbles()
        {
            foreach(UnitActor actor in unitActorsByUnit.Values)
            {
                // Applies to every mapped actor, whether or not a bubble was shown.
                actor.UI.SpeechBubble.SetVisible(false);
            }
        }
        #endregion
    }
}
