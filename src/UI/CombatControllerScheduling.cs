/*
 * Drives the player's scheduling phase of combat, turning power previews and player input into
 * HUD, timeline and world-targeting feedback. ShowPowerScenario draws a PowerScenario's reticles,
 * outlines, estimated results, reactions and contributing powers. It also stores the scenario's
 * targets in currentTimelineAnimationTargets, so HidePowerScenario can later stop those portrait
 * animations before it restores the active and combo unit highlights. SelectActionSubstate
 * subscribes to input, power-list, HUD and targeting events in Enter and removes each one in Exit.
 * Highlighting a power previews its scenario. Selecting it either schedules a valid self-targeted
 * power and proceeds on a coroutine, or moves on to target selection.
 */
namespace Peltetix.SRRW.UI
{
    using System.Collections.Generic;
    using System.Linq;
    using static ControllerSupport;
    using Peltetix.SRRW.Data;
    using Peltetix.SRRW.Engine;
    using static Peltetix.SRRW.Engine.Combat;
    using static Peltetix.SRRW.Engine.Power;
    using Peltetix.SRRW.Graphics;
    using UnityEngine;

    public partial class CombatController
    {
        private partial class ScheduleUnitsState : CombatControllerState
        {
            private abstract partial class ScheduleUnitsSubstate
            {
                /// <summary>
                /// Shows a field HUD and an estimated-results preview for every position in
                /// targetGroup. Each unit's results are estimated at executionTime, so the same
                /// power can preview differently at different times. Nothing is shown when unit or
                /// power is null, and an empty group shows nothing either. HideAllDamagePreviews is
                /// the matching cleanup.
                /// </summary>
                protected void ShowDamagePreview(CombatUnit unit, CombatUnitPower power, CombatTime executionTime, CombatUnitPower.TargetGroup targetGroup)
                {
                    if (unit != null && power != null)
                    {
                        int targetCount = targetGroup.Count;
                        for (int targetIndex = 0; targetIndex < targetCount; targetIndex += 1)
                        {
                            // The group holds positions, not units, so each one is resolved to the
                            // unit currently standing there before estimating.
                            var target = combatController.Combat.GetUnitAtPosition(targetGroup[targetIndex]);
                            var estimatedResults = power.EstimateResultsAgainstTarget(target, executionTime);
                            combatController.combatHUDController.ShowFieldHUD(true, target);
                            combatController.combatHUDController.ShowPowerEstimatedResultsPreview(target, estimatedResults);
                        }
                    }
                }

                /// <summary>
                /// Undoes ShowDamagePreview and also clears portrait stagger previews. It does not
                /// reset reticles or outlines; HidePowerScenario does the fuller reset.
                /// </summary>
                protected void HideAllDamagePreviews()
                {
                    combatController.combatHUDController.ShowAllPlayerFieldHUDs(false);
                    combatController.combatHUDController.HideAllPowerEstimatedResultsPreviews();
                    combatController.combatTimelineController.HideAllPortraitStaggerPreviews();
                }

                /// <summary>
                /// Renders a whole PowerScenario as a preview without changing combat state.
                /// isUsingPlaceholderPower is set when previewing a power that is only highlighted
                /// and not yet targeted; the caster is then skipped as a target. originalPower,
                /// when given, replaces the scenario's power in the counter panel. A null scenario
                /// returns at once and leaves earlier previews as they were.
                /// </summary>
                protected void ShowPowerScenario(PowerScenario powerScenario, bool isUsingPlaceholderPower = false, CombatUnitPower originalPower = null)
                {
                    if (powerScenario == null)
                    {
                        return;
                    }

                    var powerExecution = powerScenario.power;
                    // Player units use the normal power panel and all other units use the flipped
                    // one, so every panel update below goes to the side the acting unit belongs
                    // to.
                    var effectivePowerPanelController = (powerExecution.Unit.IsPlayerUnit ? combatController.combatPowerPanelController : combatController.combatPowerPanelControllerFlipped);

                    // Stored before any drawing so HidePowerScenario knows which portraits to
                    // stop. A null targets list is stored too, which makes that later loop a
                    // no-op.
                    currentTimelineAnimationTargets = powerScenario.targets;
                    if (powerScenario.targets != null)
                    {
                        // The counter panel shows one target only, so this flag lets just the
                        // first target in the list update it.
                        bool updateCounterPanel = true;
                        foreach (var target in powerScenario.targets)
                        {
                            if (updateCounterPanel)
                            {
                                effectivePowerPanelController.UpdateCounterPanel(target, originalPower ?? powerExecution);
                                updateCounterPanel = false;
                            }

                            // With a placeholder power the caster appears among its own targets.
                            // It is skipped so the acting unit is not outlined or animated as if
                            // it were targeted.
                            if (!isUsingPlaceholderPower || target != powerScenario.power.Unit)
                            {
                                // Friendly fire means source and target are on the same side. It
                                // picks the reticle style, the outline type and which portrait
                                // animation plays.
                                bool isFriendlyFire = (powerExecution.Unit.IsPlayerUnit && target.IsPlayerUnit) || (powerExecution.Unit.IsEnemyUnit && target.IsEnemyUnit);
                                combatController.WorldController.TargetingController.SetTargetedRecticleAtPosition(powerExecution.Unit.Position, target.Position, isFriendlyFire, false);

                                // A combo power also draws a reticle from the partner to the same
                                // target, so both attackers are shown aiming.
                                CombatUnit comboPartnerUnit = powerExecution.GetComboPartner();
                                if (comboPartnerUnit != null)
                                {
                                    combatController.WorldController.TargetingController.SetTargetedRecticleAtPosition(comboPartnerUnit.Position, target.Position, isFriendlyFire, false);
                                }

                                // The actor may not exist, hence the null check before outlining
                                // and raising its UI sort priority above other units.
                                UnitActor targetActor = combatController.WorldController.GetUnitActor(target.Unit.ID, false);
                                if (targetActor != null)
                                {
                                    targetActor.EnableOutline(true, (isFriendlyFire ? UnitActor.OutlineType.AllyTarget : UnitActor.OutlineType.EnemyTarget), UnitActor.OutlineType.EnemyTarget);
                                    targetActor.UI.SetIsHighSortingPriority(true);
                                }

                                if (isFriendlyFire)
                                {
                                    combatController.combatTimelineController.PlayTargetedPortraitAnimation(target.CurrentPowerExecution);
                                }
                                else
                                {
                                    combatController.combatTimelineController.PlayTargetedByEnemyPortraitAnimation(target.CurrentPowerExecution);
                                }

                                // Warns of a stun only when the power's data forces an interrupt
                                // and the target unit is not immune to it.
                                if (powerExecution.Power.Power.PowerData.forceInterrupt && !target.Unit.IsImmuneToForceInterrupt)
                                {
                                    combatController.combatHUDController.ShowStunnedReactionOnField(target, true);
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no targets the counter panel is cleared with nulls instead of
                        // keeping the last target's data.
                        effectivePowerPanelController.UpdateCounterPanel(null, null);
                    }

                    // The squad focus preview is shown only for powers that cost focus. Remaining
                    // focus is the current resource minus this cost minus focus already scheduled,
                    // and the used amount is scheduled plus cost. For example, 5 focus, cost 2 and
                    // 1 already scheduled show 2 remaining and 3 used.
                    if (powerExecution.Power.SquadFocusCost > 0)
                    {
                        int squadFocusToBeUsed = combatController.Combat.GetPlayerScheduledSquadFocus();
                        combatController.combatHUDController.ShowPlayerSquadFocusPreview(true,
                                                                                         combatController.Game.PlayerResources[combatController.Game.SquadFocusResourceType] - powerExecution.Power.SquadFocusCost - squadFocusToBeUsed,
                                                                                         combatController.Game.PlayerSquad.SquadFocusLimit,
                                                                                         squadFocusToBeUsed + powerExecution.Power.SquadFocusCost);
                    }

                    // The timeline crit label is suppressed when the power data blocks the crit
                    // announcement. The panel highlight on the next line follows the raw critical
                    // flag either way.
                    combatController.combatTimelineController.ShowPreviewPortraitCriticalHitLabel(powerScenario.criticalHit && !powerScenario.power.Power.Power.PowerData.blockUICritAnnoucement);
                    effectivePowerPanelController.PowerDescriptionPanel.EnableCriticalPanelHighlight(powerScenario.criticalHit);

                    // Each entry pairs an affected unit with its estimated results, reactions and
                    // exploited vulnerabilities. Every affected unit gets its field HUD, result
                    // preview and stagger preview.
                    foreach (var kvp in powerScenario.results)
                    {
                        combatController.combatHUDController.ShowFieldHUD(true, kvp.Key);
                        combatController.combatHUDController.ShowPowerEstimatedResultsPreview(kvp.Key, kvp.Value.estimatedResults);
                        combatController.combatTimelineController.ShowPortraitStaggerPreview(true, kvp.Key.CurrentPowerExecution, kvp.Value.estimatedResults.staggerDelta);

                        // A time shift is animated only when the estimate moves the unit's action
                        // and the unit has an action on the timeline to move.
                        if (kvp.Value.estimatedResults.timeDelta != 0.0f && kvp.Key.CurrentPowerExecution != null)
                        {
                            PowerScenario targetPowerScenario = combatController.Combat.GetPowerScenario(kvp.Key.CurrentPowerExecution);
                            // The shift is measured from where that action currently sits.
                            // timeDelta is truncated toward zero by the int cast. For example,
                            // original time 10, a delta of 3.7 (cast to 3) and a current time of
                            // 12 give 10 + 3 - 12 = 1 second.
                            int deltaTotalSeconds = (targetPowerScenario.originalExecutionTime + (int)kvp.Value.estimatedResults.timeDelta - targetPowerScenario.powerExecutionTime).TotalSeconds();
                            combatController.combatTimelineController.PlayPortraitTimeShiftAnimation(kvp.Key.CurrentPowerExecution, deltaTotalSeconds);
                        }

                        // Each reaction shows its source's field HUD. The four handled types also
                        // get a field marker and a line; other types get only the HUD.
                        foreach (var powerReaction in kvp.Value.powerReactions)
                        {
                            combatController.combatHUDController.ShowFieldHUD(true, powerReaction.source);
                            switch (powerReaction.type)
                            {
                                // Overwatch reuses the ReturnFire line style. Like ReturnFire and
                                // ReflectDamage, its line runs to estimatedResultsTarget rather
                                // than to target.
                                case PowerReaction.ReactionType.Overwatch:
                                    combatController.combatHUDController.ShowOverwatchReactionOnField(powerReaction.source, true);
                                    combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.ReturnFire, powerReaction.source.Position, new Position[] { powerReaction.estimatedResultsTarget.Position });
                                    break;

                                case PowerReaction.ReactionType.ReturnFire:
                                    combatController.combatHUDController.ShowReturnFireReactionOnField(powerReaction.source, true);
                                    combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.ReturnFire, powerReaction.source.Position, new Position[] { powerReaction.estimatedResultsTarget.Position });
                                    break;

                                case PowerReaction.ReactionType.ReflectDamage:
                                    combatController.combatHUDController.ShowReflectDamageReactionOnField(powerReaction.source, true);
                                    combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.Reflect, powerReaction.source.Position, new Position[] { powerReaction.estimatedResultsTarget.Position });
                                    break;

                                // Guarding is the only case whose line ends at
                                // powerReaction.target.
                                case PowerReaction.ReactionType.Guarding:
                                    combatController.combatHUDController.ShowGuardedReactionOnField(powerReaction.source, true);
                                    combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.Guarding, powerReaction.source.Position, new Position[] { powerReaction.target.Position });
                                    break;
                            }
                        }

                        // Duplicate vulnerabilities in the list are shown once per unit. The local
                        // list remembers the ones already displayed.
                        if (kvp.Value.exploitedVulnerabilities != null && kvp.Value.exploitedVulnerabilities.Count > 0)
                        {
                            List<Vulnerability> combinedExploitTraitList = new List<Vulnerability>();
                            foreach (var vulnerability in kvp.Value.exploitedVulnerabilities)
                            {
                                if (!combinedExploitTraitList.Contains(vulnerability))
                                {
                                    combinedExploitTraitList.Add(vulnerability);
                                    combatController.combatHUDController.ShowVulnerabilityReactionOnField(kvp.Value.unit, vulnerability);
                                }
                            }
                        }
                    }

                    // Contributing power executions are other scheduled powers that feed into this
                    // scenario. Each one gets a line from its source and, when it crits, a
                    // timeline label.
                    for (int index = 0, count = powerScenario.contributingPowerExecutions.Count; index < count; index += 1)
                    {
                        var contributingPowerExecution = powerScenario.contributingPowerExecutions[index];
                        var source = contributingPowerExecution.power.Unit;
                        Position target;
                        CombatUnit targetUnit;
                        WorldPositionTargetingController.LineStyle lineStyle;
                        // Area powers have no single target position, so their line is drawn
                        // toward the unit using the scenario's main power.
                        if (contributingPowerExecution.power.Power.Target == PowerTarget.AOE || contributingPowerExecution.power.Power.Target == PowerTarget.OtherAOE)
                        {
                            target = powerScenario.power.Unit.Position;
                        }
                        else
                        {
                            // Otherwise the line goes to the first position in the execution's
                            // target group. It falls back to the contributing unit's own position
                            // when the group is null or empty.
                            CombatUnitPower.TargetGroup targetGroup = contributingPowerExecution.GetTargetGroup();
                            if (targetGroup != null && targetGroup.Count > 0)
                            {
                                target = targetGroup[0];
                            }
                            else
                            {
                                target = contributingPowerExecution.power.Unit.Position;
                            }
                        }

                        targetUnit = combatController.Combat.GetUnitAtPosition(target);
                        // Same-side source and target unit give the ally contribution style;
                        // anything else uses the style for contributing against an enemy.
                        lineStyle = (source.IsPlayerUnit && targetUnit.IsPlayerUnit) || (source.IsEnemyUnit && targetUnit.IsEnemyUnit) ? WorldPositionTargetingController.LineStyle.ContributingToAlly : WorldPositionTargetingController.LineStyle.ContributingAgainstEnemy;
                        combatController.WorldController.TargetingController.DrawLines(lineStyle, source.Position, new Position[] { targetUnit.Position });

                        // The critical flag is looked up per contributing execution, keyed by the
                        // execution itself.
                        if (powerScenario.contributingPowerCriticalHits[contributingPowerExecution])
                        {
                            combatController.combatTimelineController.ShowCriticalHitLabel(contributingPowerExecution, true);
                        }
                    }
                }

                /// <summary>
                /// Clears everything ShowPowerScenario and ShowDamagePreview may have drawn: HUD
                /// previews, reactions, outlines, reticles, sort priorities and timeline labels. It
                /// then re-highlights activeCombatUnit and comboUnit when they are not null,
                /// leaving the screen in its idle state for the unit being scheduled.
                /// </summary>
                protected void HidePowerScenario(CombatUnit activeCombatUnit, CombatUnit comboUnit)
                {
                    combatController.combatHUDController.ShowAllPlayerFieldHUDs(false);
                    combatController.combatHUDController.HideAllPowerEstimatedResultsPreviews();
                    // Zeros are passed only because the preview is being turned off.
                    combatController.combatHUDController.ShowPlayerSquadFocusPreview(false, 0, 0, 0);
                    combatController.combatHUDController.ShowAllFieldHUDReactions(false);
                    combatController.combatHUDController.HideAllVulnerabilityReactionsOnField();

                    combatController.WorldController.EnableAllUnitOutlines(false);

                    // Reticles are disabled and then cleared, and unit UI sort priority raised for
                    // targets is reset as well.
                    combatController.WorldController.TargetingController.EnableAllTargetedReticles(false);
                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.SetAllUnitUISortOrderPriorties(false);

                    combatController.combatTimelineController.HideAllCriticalHitLabels();
                    combatController.combatTimelineController.HideAllBreakLabels();
                    combatController.combatTimelineController.HideAllPortraitStaggerPreviews();
                    // Uses the targets stored by the last ShowPowerScenario call. If it ran with
                    // no targets the field is null and no animations are stopped.
                    if (currentTimelineAnimationTargets != null)
                    {
                        foreach (var target in currentTimelineAnimationTargets)
                        {
                            combatController.combatTimelineController.StopPortraitAnimations(target.CurrentPowerExecution);
                        }
                    }

                    // Restores the active unit's field HUD, targeting visibility, highlighted
                    // reticle, active-unit reticles from scheduleUnitsEvent and self outline.
                    if (activeCombatUnit != null)
                    {
                        combatController.combatHUDController.ShowFieldHUD(true, activeCombatUnit);
                        combatController.WorldController.TargetingController.SetVisible(true);
                        combatController.WorldController.TargetingController.SetHighlightedUnitReticle(activeCombatUnit, null);
                        combatController.WorldController.TargetingController.SetActiveUnitReticles(scheduleUnitsEvent);
                        var activeCombatUnitActor = combatController.WorldController.GetUnitActor(activeCombatUnit.Unit.ID, false);
                        if (activeCombatUnitActor != null)
                        {
                            activeCombatUnitActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                        }
                    }
                    // The combo unit gets its HUD and self outline back but no reticle.
                    if (comboUnit != null)
                    {
                        combatController.combatHUDController.ShowFieldHUD(true, comboUnit);
                        var comboUnitActor = combatController.WorldController.GetUnitActor(comboUnit.Unit.ID, false);
                        if (comboUnitActor != null)
                        {
                            comboUnitActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                        }
                    }
                }

                /// <summary>
                /// Retreat starts only when the combat allows it; the schedule state then proceeds.
                /// Otherwise the request is ignored and the substate stays where it is.
                /// </summary>
                protected void BeginPlayerRetreat()
                {
                    if (combatController.Combat.CanPlayerRetreat())
                    {
                        combatController.combat.BeginPlayerRetreat();
                        this.scheduleUnitsState.Proceed();
                    }
                }

                /// <summary>
                /// Must be paired with DisconnectFromTimelineInspectEvents, or the handler stays
                /// attached after the substate is left.
                /// </summary>
                protected void ConnectToTimelineInspectEvents()
                {
                    combatController.combatTimelineController.OnTimelineUnitHighlighted += CombatTimelineController_OnTimelineUnitHighlighted;
                }

                protected void DisconnectFromTimelineInspectEvents()
                {
                    combatController.combatTimelineController.OnTimelineUnitHighlighted -= CombatTimelineController_OnTimelineUnitHighlighted;
                }

                /// <summary>
                /// Empty by default, so timeline highlight events do nothing unless a subclass
                /// overrides this handler.
                /// </summary>
                protected virtual void CombatTimelineController_OnTimelineUnitHighlighted(CombatUnit unit, bool isHighlighted)
                {
                }
            }

            private partial class SelectActionSubstate : ScheduleUnitsSubstate
            {
                /// <summary>
                /// The unit whose powers are being chosen. Enter sets it from the event's unit list
                /// at the schedule state's current index.
                /// </summary>
                public CombatUnit CurrentCombatUnit { get; private set; }
                List<CombatUnit> guardedUnitsList = new List<CombatUnit>();
                CombatUnitPower.TargetGroup currentTimelineAnimationTargetGroup = null;

                public SelectActionSubstate(ScheduleUnitsState scheduleUnitsState) : base(scheduleUnitsState)
                {
                }

                /// <summary>
                /// Each handler subscribed here has a matching removal in Exit. A new subscription
                /// needs both, or it keeps firing after the substate is replaced.
                /// </summary>
                public override void Enter()
                {
                    base.Enter();
                    // Read on every Enter, so switching units is done by changing currentUnitIndex
                    // and entering a fresh SelectActionSubstate.
                    this.CurrentCombatUnit = this.scheduleUnitsState.scheduleUnitsEvent.units[this.scheduleUnitsState.currentUnitIndex];

                    combatController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                    combatController.inputListener.OnDirectionalInput += OnDirectionalInput;
                    combatController.inputListener.OnConfirm += OnConfirm;
                    combatController.inputListener.OnCycleNext += OnCycleNext;
                    combatController.inputListener.OnCyclePrevious += OnCyclePrevious;
                    combatController.inputListener.OnShowMenu += OnOpenOptions;
                    combatController.inputListener.OnSignalPlayerRetreat += OnSignalPlayerRetreat;
                    combatController.inputListener.OnCancelAllPowersDown += OnCancelAllPowersDown;
                    combatController.inputListener.OnCancelAllPowersUp += OnCancelAllPowersUp;

                    combatController.combatPowerPanelController.PowerList.OnPowerSelected += OnPowerSelected;
                    combatController.combatPowerPanelController.PowerList.OnPowerHighlighted += OnPowerHighlighted;

                    combatController.combatHUDController.OnUnitSelected += OnUnitHUDSelected;
                    combatController.combatHUDController.OnInspectHudPower += OnUnitHUDPowerInspected;

                    combatController.combatPositionTargetingController.OnTargetPositionHighlighted += OnTargetHighlighted;
                    combatController.combatPositionTargetingController.OnTargetPositionSelected += OnPlayerUnitSelected;

                    combatController.cancelAllPowersButton.OnSelected += CancelAllPowersButton_OnSelected;

                    ConnectToMouseCancelPowerEvents();
                    ConnectToHUDEffectInspectEvents();
                    ConnectToUnitInspectEvents();
                    ConnectToTimelineInspectEvents();

                    // Activates position targeting, enables buttons for living units and refreshes
                    // the mouse cancel buttons, so units can be picked by position while choosing
                    // an action.
                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Active;
                    combatController.combatPositionTargetingController.EnableButtonsForAllLivingUnits();
                    combatController.combatPositionTargetingController.UpdateMouseCancelPowerButtons();

                    combatController.WorldController.TargetingController.SetVisible(true);
                    // Reticles and outlines are reset before the current unit's highlight and
                    // active reticles are applied, so nothing from the previous substate stays on
                    // screen.
                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.TargetingController.SetHighlightedUnitReticle(scheduleUnitsEvent.units[currentUnitIndex], null);
                    combatController.WorldController.TargetingController.SetActiveUnitReticles(scheduleUnitsEvent);

                    combatController.WorldController.EnableAllUnitOutlines(false);
                    var activeCombatUnitActor = combatController.WorldController.GetUnitActor(scheduleUnitsEvent.units[currentUnitIndex].Unit.ID, false);
                    if (activeCombatUnitActor != null)
                    {
                        activeCombatUnitActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                    }

                    combatController.combatPowerPanelController.SetVisible(true);
                    combatController.combatPowerPanelController.ConfigureForPowerSelection(this.CurrentCombatUnit);
                    combatController.combatTimelineController.RemoveInvalidExecutingPortraits();
                    combatController.combatTimelineController.ShowPreviewPortraitCriticalHitLabel(false);
                    combatController.combatPowerPanelController.PowerDescriptionPanel.EnableCriticalPanelHighlight(false);

                    combatController.combatHUDController.ShowAllEnemyFieldHUDs(true);
                    combatController.combatHUDController.ShowFieldHUD(true, this.CurrentCombatUnit);
                    combatController.combatHUDController.HighlightCornerHUD(true, this.CurrentCombatUnit);
                    // Available focus is the resource minus focus already scheduled by player
                    // units. For example, 6 focus with 2 scheduled shows 4.
                    int squadFocusToBeUsed = combatController.Combat.GetPlayerScheduledSquadFocus();
                    combatController.combatHUDController.RefreshPlayerSquadFocus(combatController.Game.PlayerResources[combatController.Game.SquadFocusResourceType] - squadFocusToBeUsed, combatController.Game.PlayerSquad.SquadFocusLimit, squadFocusToBeUsed);

                    // Gathers the selection tutorial of every power that is not Inactive and skips
                    // powers whose tutorial lookup returns null. All of them are shown together at
                    // the unit's position.
                    List<TutorialData> tutorialsList = new List<TutorialData>();
                    foreach (var power in this.CurrentCombatUnit.Powers)
                    {
                        if (power.State != CombatUnitPower.PowerState.Inactive)
                        {
                            TutorialData powerTutorial = combatController.Game.GetTutorialData(power.Power.Power.PowerData.selectionTutorial);
                            if (powerTutorial != null)
                            {
                                tutorialsList.Add(powerTutorial);
                            }
                        }
                    }
                    combatController.DisplayTutorial(tutorialsList, this.CurrentCombatUnit.Position);

                    // The cancel-all button is visible only while some unit power is scheduled,
                    // matching the info bar cell added in ConfigureButtonInfoBar.
                    ConfigureButtonInfoBar();
                    combatController.cancelAllPowersButton.FillToSelectTime = 0.5f;
                    combatController.cancelAllPowersButton.ConfigureInputIcon(combatController.inputListener, "CancelAllPowers");
                    combatController.cancelAllPowersButton.SetVisible(this.IsAUnitPowerScheduled);

                    // Moving to the top button highlights a power, which runs OnPowerHighlighted
                    // and draws its preview straight away.
                    combatController.combatPowerPanelController.PowerList.NavigateToTopButton();
                    combatController.WorldController.TransitionToPlayerTurnCamera();
                }

                /// <summary>
                /// Undoes Enter: removes every handler, hides panels, targeting, tutorials and the
                /// info bar, resets the cursor, and clears any scenario preview. The last call
                /// re-applies the current unit's HUD and outline.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();
                    combatController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                    combatController.inputListener.OnDirectionalInput -= OnDirectionalInput;
                    combatController.inputListener.OnConfirm -= OnConfirm;
                    combatController.inputListener.OnCycleNext -= OnCycleNext;
                    combatController.inputListener.OnCyclePrevious -= OnCyclePrevious;
                    combatController.inputListener.OnShowMenu -= OnOpenOptions;
                    combatController.inputListener.OnSignalPlayerRetreat -= OnSignalPlayerRetreat;
                    combatController.inputListener.OnCancelAllPowersDown -= OnCancelAllPowersDown;
                    combatController.inputListener.OnCancelAllPowersUp -= OnCancelAllPowersUp;

                    combatController.combatPowerPanelController.PowerList.OnPowerSelected -= OnPowerSelected;
                    combatController.combatPowerPanelController.PowerList.OnPowerHighlighted -= OnPowerHighlighted;
                    combatController.combatHUDController.OnUnitSelected -= OnUnitHUDSelected;

                    combatController.combatHUDController.OnInspectHudPower -= OnUnitHUDPowerInspected;

                    combatController.combatPositionTargetingController.OnTargetPositionHighlighted -= OnTargetHighlighted;
                    combatController.combatPositionTargetingController.OnTargetPositionSelected -= OnPlayerUnitSelected;
                    combatController.cancelAllPowersButton.OnSelected -= CancelAllPowersButton_OnSelected;

                    DisconnectFromMouseCancelPowerEvents();
                    DisconnectFromHUDEffectInspectEvents();
                    DisconnectFromUnitInspectEvents();
                    DisconnectFromTimelineInspectEvents();

                    combatController.combatPowerPanelController.SetVisible(false);
                    combatController.combatHUDController.ShowAllPlayerFieldHUDs(false);
                    combatController.combatHUDController.HighlightAllCornerHUDs(false);
                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Hidden;
                    combatController.WorldController.TargetingController.SetVisible(false);
                    combatController.WorldController.EnableAllUnitOutlines(false);
                    combatController.combatTimelineController.HidePreview(false);
                    combatController.combatTimelineController.ShowPreviewExecutingBG(false);
                    combatController.HideTutorial();
                    combatController.buttonInfoBar.SetVisible(false);
                    combatController.cancelAllPowersButton.SetVisible(false);
                    combatController.cancelAllPowersButton.StopFillToSelect();
                    combatController.CursorController.SetState(CursorController.State.SystemDefault);
                    HidePowerScenario(this.CurrentCombatUnit, null);
                }

                /// <summary>
                /// Rebuilds the input hints and mouse buttons, since cells such as the scroll wheel
                /// depend on the active scheme.
                /// </summary>
                private void OnInputSchemeChanged(GameInputScheme currentScheme)
                {
                    ConfigureButtonInfoBar();
                    ConfigureInspectUnitMouseButtons(currentScheme);
                    combatController.combatPositionTargetingController.UpdateMouseCancelPowerButtons();
                }

                private void OnDirectionalInput(Vector2 direction)
                {
                    combatController.combatPowerPanelController.PowerList.ButtonGroup.NavigateTowards(direction);
                }

                /// <summary>
                /// Rebuilds the bar from empty each time, so it can be called again whenever the
                /// scheme or panel state changes. The scroll-wheel cell is added only for keyboard
                /// and mouse, and the effect, popup and cancel-all cells only when their conditions
                /// hold.
                /// </summary>
                override protected void ConfigureButtonInfoBar()
                {
                    combatController.buttonInfoBar.RemoveAllCells();
                    if (combatController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse)
                    {
                        combatController.buttonInfoBar.AddMouseScrollWheelCell(null, ButtonInfoBar.AnchorPosition.Left);
                    }
                    combatController.buttonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                    combatController.buttonInfoBar.AddCell("UICycleNext", combatController.Game.GetUIString("bibCombatCycleUnits"), ButtonInfoBar.AnchorPosition.Left);
                    if (combatController.IsAPowerPanelTraitOrEffectShowing())
                    {
                        combatController.buttonInfoBar.AddCell("EngageEffectInspectionMode", combatController.Game.GetUIString("bibCombatInspectEffects"), ButtonInfoBar.AnchorPosition.Left);
                    }

                    combatController.buttonInfoBar.AddCell("EngageUnitInspectionMode", combatController.Game.GetUIString("bibCombatInspectUnits"), ButtonInfoBar.AnchorPosition.Left);
                    if (combatController.IsAPowerPanelTraitAndEffectPopupShowing())
                    {
                        combatController.buttonInfoBar.AddAlternateNavigationCell(combatController.Game.GetUIString("bibCombatScrollEffects"), ButtonInfoBar.AnchorPosition.Left);
                    }
                    if (this.IsAUnitPowerScheduled)
                    {
                        combatController.buttonInfoBar.AddCell("CancelAllPowers", combatController.Game.GetUIString("bibCombatCancelAllPowers"), ButtonInfoBar.AnchorPosition.Left);
                    }
                    combatController.buttonInfoBar.SetVisible(true);
                }

                /// <summary>
                /// Confirm selects the highlighted power button, which raises OnPowerSelected.
                /// </summary>
                private void OnConfirm()
                {
                    combatController.combatPowerPanelController.PowerList.ButtonGroup.SelectHighlightedButton();
                }

                private void OnCycleNext()
                {
                    this.scheduleUnitsState.SelectNextAvailableUnit();
                }
                private void OnCyclePrevious()
                {
                    this.scheduleUnitsState.SelectPreviousAvailableUnit();
                }

                /// <summary>
                /// GoToSubstate is passed null before the controller moves to PauseState.
                /// </summary>
                private void OnOpenOptions()
                {
                    scheduleUnitsState.GoToSubstate(null);
                    combatController.GoToState(new PauseState(combatController));
                }

                /// <summary>
                /// On highlight, refreshes the description panels and previews the power's scenario
                /// as a placeholder. The executing background is hidden first and turned back on
                /// only when the power targets itself validly and exactly one unit is ready. An
                /// unusable power hides the timeline preview. On un-highlight, the combo partner
                /// outline is removed and HidePowerScenario restores the idle view.
                /// </summary>
                private void OnPowerHighlighted(CombatPowerCell cell, bool isHighlighted)
                {
                    CombatUnitPower combatUnitPower = cell.CombatUnitPower;
                    if (isHighlighted)
                    {
                        combatController.combatPowerPanelController.UpdatePowerDescriptionPanel();
                        combatController.combatPowerPanelController.UpdateEnablesPowerDescriptionPanel();
                        combatController.combatPowerPanelController.UpdateEffectDescriptionPanels();
                        combatController.combatTimelineController.ShowPreviewExecutingBG(false);

                        if (combatUnitPower.IsUsable())
                        {
                            var scenario = combatController.Combat.GetPowerScenario(combatUnitPower);
                            // The preview uses the scenario's original execution time. The last
                            // argument is null.
                            combatController.combatTimelineController.ShowPreview(combatUnitPower.Unit, combatUnitPower, scenario.originalExecutionTime, null);

                            if (combatUnitPower.Power.Target == PowerTarget.Self)
                            {
                                if (combatUnitPower.IsValidTarget(combatUnitPower.Unit))
                                {
                                    if (scheduleUnitsState.ReadyUnitsCount == 1)
                                    {
                                        combatController.combatTimelineController.ShowPreviewExecutingBG(true);
                                    }
                                }
                            }

                            ShowPowerScenario(scenario, true, combatUnitPower);
                        }
                        else
                        {
                            combatController.combatTimelineController.HidePreview(false);
                        }
                        // For a combo power with both units present, the acting unit's reticle is
                        // highlighted and the partner is outlined. If either is missing, only the
                        // acting unit's reticle is highlighted.
                        if (combatUnitPower.Power.IsComboPower)
                        {
                            CombatUnit comboUnit = combatUnitPower.Unit;
                            CombatUnit comboPartner = combatUnitPower.GetComboPartner();
                            if (comboUnit != null && comboPartner != null)
                            {
                                combatController.WorldController.TargetingController.SetHighlightedUnitReticle(comboUnit, null);
                                var comboPartnerActor = combatController.WorldController.GetUnitActor(comboPartner.Unit.ID, false);
                                if (comboPartnerActor != null)
                                {
                                    comboPartnerActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                                }
                            }
                            else
                            {
                                combatController.WorldController.TargetingController.SetHighlightedUnitReticle(combatUnitPower.Unit, null);
                            }
                        }
                        else
                        {
                            combatController.WorldController.TargetingController.SetHighlightedUnitReticle(combatUnitPower.Unit, null);
                        }
                    }
                    else
                    {
                        if (combatUnitPower.Power.IsComboPower)
                        {
                            CombatUnit comboPartner = combatUnitPower.GetComboPartner();
                            if (comboPartner != null)
                            {
                                var comboPartnerActor = combatController.WorldController.GetUnitActor(comboPartner.Unit.ID, false);
                                if (comboPartnerActor != null)
                                {
                                    comboPartnerActor.EnableOutline(false, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                                }
                            }
                        }
                        HidePowerScenario(this.CurrentCombatUnit, null);
                    }
                    // Cached child positions are refreshed after the description panels above may
                    // have changed size.
                    combatController.combatPowerPanelController.RootLayoutGroup.UpdateCachedChildPositions();
                }

                /// <summary>
                /// Acts only on selection of a usable power, and records which unit last selected a
                /// power. A self-targeted power the unit can use on itself is scheduled at once on
                /// its first valid target. Every other case, including a self power that is not
                /// valid on the unit, opens SelectTargetSubstate.
                /// </summary>
                private void OnPowerSelected(CombatPowerCell cell, bool isSelected)
                {
                    if (isSelected)
                    {
                        CombatUnitPower combatUnitPower = cell.CombatUnitPower;
                        if (combatUnitPower.IsUsable())
                        {
                            combatController.lastPlayerUnitToSelectPowerIndex = this.scheduleUnitsState.currentUnitIndex;

                            if (combatUnitPower.Power.Target == PowerTarget.Self)
                            {
                                if (combatUnitPower.IsValidTarget(combatUnitPower.Unit))
                                {
                                    combatUnitPower.Schedule(combatUnitPower.GetValidTargets()[0]);
                                    // Proceed runs from the coroutine instead of inside this
                                    // selection callback. The return skips the target substate.
                                    combatController.StartCoroutine(WaitThenProceed());
                                    return;
                                }
                            }

                            scheduleUnitsState.GoToSubstate(new SelectTargetSubstate(scheduleUnitsState, combatUnitPower));
                        }
                    }
                }

                /// <summary>
                /// Waits zero seconds so Proceed runs when the coroutine resumes rather than during
                /// the selection event.
                /// </summary>
                private System.Collections.IEnumerator WaitThenProceed()
                {
                    yield return Tools.GetPooledWaitForSeconds(0.0f);
                    this.scheduleUnitsState.Proceed();
                }

                /// <summary>
                /// Changes the unit, then enters a new SelectActionSubstate so Enter picks up the
                /// new current unit.
                /// </summary>
                private void OnUnitHUDSelected(CombatUnit unit)
                {
                    this.scheduleUnitsState.SelectUnit(unit);
                    scheduleUnitsState.GoToSubstate(new SelectActionSubstate(scheduleUnitsState));
                }

                /// <summary>
                /// The current substate is passed to SelectHudPowerSubstate along with the
                /// inspected power.
                /// </summary>
                private void OnUnitHUDPowerInspected(Engine.Combat.CombatUnitPower power)
                {
                    scheduleUnitsState.GoToSubstate(new SelectHudPowerSubstate(scheduleUnitsState, this, power));
                }

                private void OnPlayerUnitSelected(Position position, bool isSelected)
                {
                    // Positions at or beyond Position.Z1 and the current unit's own position are
                    // ignored, so clicking the unit already selected does nothing.
                    if (position >= Position.Z1 || position == this.CurrentCombatUnit.Position)
                    {
                        return;
                    }

                    if (isSelected)
                    {
                        // Picks the first player unit at the clicked position that is not
                        // executing. If none matches, the click is ignored.
                        foreach (var unit in combatController.Combat.GetPlayerUnits())
                        {
                            if (unit.State != CombatUnit.UnitState.Executing && unit.Position == position)
                            {
                                this.scheduleUnitsState.SelectUnit(unit);
                                scheduleUnitsState.GoToSubstate(new SelectActionSubstate(scheduleUnitsState));
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
