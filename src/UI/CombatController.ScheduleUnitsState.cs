/*
 * Handles input and display while a single unit is being inspected during scheduling. Gamepad
 * highlights, keyboard-and-mouse selections, timeline hovers and HUD events all lead to
 * SetNewUnit, which stops portrait animations, stores the unit and redraws the screen.
 * UpdateScreenForCurrentUnit always runs SetStartingState first to hide the previous scenario,
 * HUDs and panels. It then picks the panel side and camera and shows one of three things: the
 * scheduled power's scenario, the unit's potential scenario, or guarding links for a recovering
 * unit. Under keyboard and mouse, hovering only outlines the hovered actor and sets the cursor.
 */
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Graphics;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class CombatController
    {
        private partial class ScheduleUnitsState: CombatControllerState
        {
            private partial class UnitInfoSubstate: ScheduleUnitsSubstate
            {
                /// <summary>
                /// A gamepad only moves the highlight, because under that scheme a highlight alone
                /// inspects the unit through OnTargetHighlighted. Keyboard and mouse must select
                /// the position instead, because selection is what inspects there.
                /// </summary>
                private void OnCyclePrevious()
                {
                    if (combatController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        combatController.combatPositionTargetingController.HighlightPreviousPosition();
                    }
                    else
                    {
                        combatController.combatPositionTargetingController.SelectPreviousPosition();
                    }
                }

                /// <summary>
                /// Reuses the cancel button handler with a null button and isSelected true, so the
                /// shortcut and the button share one path.
                /// </summary>
                private void OnCancelScheduledPower()
                {
                    CancelPowerButton_OnSelected(null, true);
                }
                
                /// <summary>
                /// Only a player unit can be unscheduled here. When UnschedulePowerExecution
                /// reports success, the portrait is animated out and the displayed round's timeline
                /// is rebuilt. SetNewUnit then redraws the same unit before the owning state
                /// reselects it. When it reports failure, nothing changes.
                /// </summary>
                private void CancelPowerButton_OnSelected(NavigableButton button, bool isSelected)
                {
                    if (isSelected && unit != null && unit.IsPlayerUnit)
                    {
                        if (unit.UnschedulePowerExecution())
                        {
                            combatController.combatTimelineController.PlayRemovePortraitAnimation(unit.CurrentPowerExecution);
                            combatController.combatTimelineController.RebuildTimeline(combatController.combatTimelineController.CurrentDisplayedRound, true, false);
                            SetNewUnit(unit);
                            scheduleUnitsState.SelectUnit(unit);
                        }
                    }
                }

                private void ExitInspectUnitsModeButton_OnSelected(NavigableButton button, bool isSelected)
                {
                    if (isSelected)
                    {
                        OnDismissDetails();
                        button.Select(false);
                    }
                }

                /// <summary>
                /// Under a gamepad, highlighting inspects the unit at the group's first position,
                /// and unhighlighting does nothing. Under keyboard and mouse, highlighting means
                /// hovering. It never changes the inspected unit; it only outlines the hovered
                /// actor and sets the cursor, and it is skipped when the hovered position is the
                /// inspected unit's own.
                /// </summary>
                private void OnTargetHighlighted(int targetGroupIndex, bool isHighlighted)
                {
                    if (isHighlighted && combatController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        Position position = targetGroupList[targetGroupIndex][0];
                        CombatUnit unit = combatController.Combat.GetUnitAtPosition(position);
                        SetNewUnit(unit);
                    }
                    else if (combatController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        Position position = targetGroupList[targetGroupIndex][0];
                        if (position == unit.Position)
                        {
                            return;
                        }
                        CombatUnit hoveredUnit = combatController.Combat.GetUnitAtPosition(position);
                        
                        UnitActor hoveredActor = combatController.GetUnitActor(hoveredUnit, false);
                        if (hoveredActor != null)
                        {
                            if (isHighlighted)
                            {
                                // The hover outline's second colour is the opposite of the
                                // required one: AllyTarget when the requirement is EnemyTarget,
                                // and EnemyTarget otherwise, including the None set by
                                // SetStartingState.
                                UnitActor.OutlineType requiredOutlineColor = requiredTargetingTypeOutline == UnitActor.OutlineType.EnemyTarget ? UnitActor.OutlineType.AllyTarget : UnitActor.OutlineType.EnemyTarget;
                                // The outline in place before hovering is saved so the unhighlight
                                // branch can restore it, or switch the outline off when it was
                                // None.
                                mouseHoveredUnitPreviousOutlineType = hoveredActor.CurrentOutlineType;
                                hoveredActor.EnableOutline(true, UnitActor.OutlineType.MouseHover, requiredOutlineColor);
                            }
                            else
                            {
                                if (mouseHoveredUnitPreviousOutlineType == UnitActor.OutlineType.None)
                                {
                                    hoveredActor.EnableOutline(false, UnitActor.OutlineType.None, UnitActor.OutlineType.EnemyTarget);
                                }
                                else
                                {
                                    hoveredActor.EnableOutline(true, mouseHoveredUnitPreviousOutlineType, UnitActor.OutlineType.EnemyTarget);
                                }
                            }
                            // CanInteract is overwritten just below when the target is
                            // unhighlighted, so the cursor stays CanInteract only while an actor
                            // is hovered.
                            combatController.CursorController.SetState(CursorController.State.CanInteract);
                        }
                        
                        if (isHighlighted == false || hoveredActor == null)
                        {
                            combatController.CursorController.SetState(CursorController.State.SystemDefault);
                        }
                    }
                }

                /// <summary>
                /// Only keyboard and mouse inspect on selection; a gamepad has already inspected on
                /// highlight.
                /// </summary>
                private void OnTargetSelected(int targetGroupIndex, bool isSelected)
                {
                    if (isSelected && combatController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        Position position = targetGroupList[targetGroupIndex][0];
                        CombatUnit unit = combatController.Combat.GetUnitAtPosition(position);
                        SetNewUnit(unit);
                    }
                }

                /// <summary>
                /// Unhighlight events from the HUD are ignored, so this handler never removes a
                /// targeting highlight.
                /// </summary>
                private void OnUnitHighlightedFromHUD(CombatUnit unit, bool isHighlighted)
                {
                    if (isHighlighted && unit != null)
                    {
                        combatController.CombatPositionTargetingController.Highlight(unit.Position, isHighlighted);
                    }
                }

                private void OnUnitSelectedFromHUD(CombatUnit unit)
                {
                    if (unit != null)
                    {
                        combatController.CombatPositionTargetingController.Select(unit.Position, true);
                    }
                }

                private void SetNewUnit(CombatUnit unit)
                {
                    // All portrait animations are stopped before the unit changes, so none started
                    // for the previous unit keeps playing.
                    combatController.combatTimelineController.StopAllPortraitAnimations();

                    this.unit = unit;
                    UpdateScreenForCurrentUnit();
                }

                private void UpdateScreenForCurrentUnit()
                {
                    // This is recorded even when unit is null, so this path can clear
                    // lastInspectedUnit.
                    combatController.lastInspectedUnit = unit;
                    // The reset must come first: the branches below only add outlines, HUDs and
                    // reticles, and they rely on SetStartingState to have hidden the previous
                    // scenario, field HUDs and power panels.
                    SetStartingState();
                    if (unit != null)
                    {
                        // set the power panel position + content
                        CombatPowerPanelController powerPanel = unit.IsPlayerUnit ? combatController.combatPowerPanelController : combatController.combatPowerPanelControllerFlipped;
                        powerPanel.ConfigureForUnitExecutingPower(unit);
                        powerPanel.SetVisible(true);

                        // set the camera
                        if(unit.IsPlayerUnit)
                        {
                            combatController.WorldController.TransitionToTargetPlayerCamera();
                        }
                        else
                        {
                            combatController.WorldController.TransitionToTargetEnemyCamera();
                        }

                        // A scheduled power shows its actual scenario. The target is the unit at
                        // the first position of the execution's target group, or the unit itself
                        // when the group is null or empty, so a power aimed at itself counts as
                        // targeting an ally.
                        if (scheduledPower != null)
                        {
                            CombatUnitPower.TargetGroup targetGroup = unit.CurrentPowerExecution.GetTargetGroup();
                            CombatUnit target;
                            if (targetGroup != null && targetGroup.Count > 0)
                            {
                                target = combatController.Combat.GetUnitAtPosition(targetGroup[0]);
                            }
                            else
                            {
                                target = unit;
                            }

                            // Ally means same team: a player unit targeting a player unit, or an
                            // enemy targeting an enemy. Any other pairing is an enemy target.
                            bool isTargetingAlly = (unit.IsPlayerUnit && target.IsPlayerUnit) || (unit.IsEnemyUnit && target.IsEnemyUnit) ? true : false;
                            requiredTargetingTypeOutline = isTargetingAlly ? UnitActor.OutlineType.AllyTarget : UnitActor.OutlineType.EnemyTarget;
                
                            PowerScenario scenario = combatController.Combat.GetPowerScenario(unit.CurrentPowerExecution);
                            ShowPowerScenario(scenario);
                        }
                        else if(unit.State != CombatUnit.UnitState.Recovering)
                        {
                            requiredTargetingTypeOutline = UnitActor.OutlineType.EnemyTarget;

                            PowerScenario scenario = combatController.Combat.GetPowerScenario(unit);
                            ShowPowerScenario(scenario, true);
                        }
                        else if (unit.State == CombatUnit.UnitState.Recovering)
                        {
                            requiredTargetingTypeOutline = UnitActor.OutlineType.AllyTarget;

                            GameElementCollection<CombatUnit>.ReadOnlyCollection myTeamUnits = unit.IsPlayerUnit ? combatController.combat.PlayerTeam.Units : combatController.combat.EnemyTeam.Units;
                            // The list field is passed by ref, so IsGuardian may fill or replace
                            // it; the loop runs only when IsGuardian returns true.
                            if (unit.IsGuardian(myTeamUnits, ref guardedUnitsList))
                            {
                                foreach (CombatUnit guardedUnit in guardedUnitsList)
                                {
                                    combatController.WorldController.GetUnitActor(guardedUnit.Position, PositionContext.Combat).EnableOutline(true, UnitActor.OutlineType.AllyTarget, UnitActor.OutlineType.EnemyTarget);
                                    combatController.combatHUDController.ShowFieldHUD(true, guardedUnit);
                                    combatController.WorldController.TargetingController.SetTargetedReticle(guardedUnit.Position, true);
                                    combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.Guarding, unit.Position, new Position[]{guardedUnit.Position});
                                }
                            }
                        }
                    }
                    // This runs even when unit is null, and only on the non-flipped panel,
                    // whichever panel was shown.
                    combatController.combatPowerPanelController.RootLayoutGroup.UpdateCachedChildPositions();
                    ConfigureButtonInfoBar();
                }

                private void SetStartingState()
                {
                    combatController.inputListener.DisableMouseCycleActions = false;

                    // The combo partner is looked up only when the unit has a current execution,
                    // so HidePowerScenario receives null for an idle or missing unit.
                    CombatUnit anotherUnitInCombo = null;
                    if (unit != null && unit.CurrentPowerExecution != null)
                    {
                        anotherUnitInCombo = unit.CurrentPowerExecution.GetOtherUnitInCombo(unit);
                    }

                    HidePowerScenario(unit, anotherUnitInCombo);
                    
                    combatController.combatHUDController.ShowAllFieldHUDs(false);
                    // All corner HUDs are unhighlighted first so that only the new unit's stays
                    // highlighted.
                    combatController.combatHUDController.HighlightAllCornerHUDs(false);
                    if (unit != null)
                    {
                        combatController.combatHUDController.HighlightCornerHUD(true, unit);
                    }
                    
                    requiredTargetingTypeOutline = UnitActor.OutlineType.None;
                    
                    combatController.combatPowerPanelController.SetVisible(false);
                    combatController.combatPowerPanelControllerFlipped.SetVisible(false);
                }

                /// <summary>
                /// Hovering a timeline portrait inspects its unit, and leaving it dismisses the
                /// details.
                /// </summary>
                protected override void CombatTimelineController_OnTimelineUnitHighlighted(CombatUnit unit, bool isHighlighted)
                {
                    if (isHighlighted)
                    {
                        SetNewUnit(unit);
                    }
                    else
                    {
                        OnDismissDetails();
                    }
                }
            }
        }
    }
}
