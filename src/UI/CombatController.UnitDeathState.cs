/*
 * Plays the death sequence for a unit death event. Process collects the units already Dying and
 * lets the combat process the event. If processing returns false it goes back to ready at once;
 * otherwise it runs AnimateDeaths as a coroutine. AnimateDeaths marks the units with reticles and
 * plays a warning sound. It then starts each unit's death timeline or sprite animation one beat
 * apart and waits for all of them to end. Finally it clears the targeting display and plays the
 * killed portrait animations.
 */
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Graphics;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.UI
{
    public partial class CombatController
    {
        private class UnitDeathState : CombatControllerState
        {
            private UnitDeathEvent unitDeathEvent;
            private List<CombatUnit> dyingUnits;

            public UnitDeathState(CombatController combatController, UnitDeathEvent unitDeathEvent) : base(combatController)
            {
                this.unitDeathEvent = unitDeathEvent;
            }

            public override void Process()
            {
                // get all the dying units
                dyingUnits = new List<CombatUnit>();
                foreach (CombatUnit unit in unitDeathEvent.units)
                {
                    if (unit.State == CombatUnit.UnitState.Dying)
                    {
                        dyingUnits.Add(unit);
                    }
                }

                if (Combat.ProcessCombatEvent(unitDeathEvent))
                {
                    combatController.StartCoroutine(AnimateDeaths());
                }
                else
                {
                    BackToReady();
                }
            }

            private IEnumerator AnimateDeaths()
            {
                // With no Dying units, only the killed portrait animations play before returning
                // to ready.
                if(dyingUnits.Count > 0)
                {
                    // This is set when a dying unit's team has no units left after processing,
                    // meaning that side lost its last unit; the timeline is then hidden.
                    bool hasEnemyHPOrShieldOrArmorOrPity = false;
                    foreach (CombatUnit dyingUnit in dyingUnits)
                    {
                        if (dyingUnit.IsEnemyUnit && combatController.Combat.EnemyTeam.Units.Count == 0)
                        {
                            hasEnemyHPOrShieldOrArmorOrPity = true;
                        }
                        else if (dyingUnit.IsPlayerUnit && (combatController.Combat.PlayerTeam.Units.Count == 0))
                        {
                            hasEnemyHPOrShieldOrArmorOrPity = true;
                        }
                    }

                    if (hasEnemyHPOrShieldOrArmorOrPity)
                    {
                        combatController.combatTimelineController.SetVisible(false);
                    }

                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Active;
                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.TargetingController.SetVisible(true);
                    // Reticles go on every unit in the event, not only the Dying ones.
                    combatController.WorldController.TargetingController.SetDyingUnitReticles(unitDeathEvent.units);

                    // play pre-death audio
                    combatController.AudioController.Play(combatController.preUnitDeathAudio, 1f, false, AudioController.MixerGroup.UIDucking);

                    yield return Tools.GetPooledWaitForSeconds(BLINK_BEAT_LENGTH * DEBUG_TRAILER_TIMING_MULTIPLIER);

                    float animationTime = 0;
                    List<Coroutine> coroutines = new List<Coroutine>();
                    foreach (CombatUnit unit in dyingUnits)
                    {
                        UnitActor actor = combatController.GetUnitActor(unit, true);
                        if (actor.DeathTimeline != null)
                        {
                            // StartCoroutine runs PlayTimeline up to its first yield at once, and
                            // the coroutine is added to the list before that yield, so the wait
                            // loop below always sees it.
                            combatController.StartCoroutine(PlayTimeline(coroutines, unit, actor, actor.DeathTimeline));
                        }
                        else if (actor.UnitAsset.deathAnimation != null)
                        {
                            // Units animated by sprite are removed here, before the wait. For
                            // example, 24 frames at 12 fps gives 2 seconds, and animationTime
                            // keeps the ClampMin of that and the previous value.
                            combatController.RemoveUnit(unit);
                            animationTime = MathExtensions.ClampMin(actor.UnitAsset.deathAnimation.frames.Count / actor.UnitAsset.deathAnimation.fps, animationTime);
                        }
                        // Each unit's death starts one SHORT_BEAT_LENGTH after the previous one,
                        // including units that have neither a timeline nor a sprite animation.
                        yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT_LENGTH);
                    }

                    // The sprite wait is counted from the last unit's start, so earlier units'
                    // animations have had extra time.
                    yield return Tools.GetPooledWaitForSeconds(animationTime);
                    while (coroutines.Count > 0)
                    {
                        yield return null;
                    }

                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.TargetingController.SetVisible(false);
                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Hidden;
                    combatController.WorldController.EnableAllUnitOutlines(false);
                }

                combatController.combatTimelineController.PlayAllKilledPortraitAnimations();
                BackToReady();
            }

            private IEnumerator PlayTimeline(List<Coroutine> coroutines, CombatUnit unit, UnitActor actor, TimelineAsset timeline)
            {
                Coroutine coroutine = combatController.StartCoroutine(combatController.PlayAuxiliaryAnimation(actor, timeline, false));
                coroutines.Add(coroutine);
                yield return coroutine;
                // Removing the coroutine lets the wait loop in AnimateDeaths end once every
                // timeline has finished.
                coroutines.Remove(coroutine);
            }
        }
    }
}
