/*
 * Turns the outcome of one power use into combat visuals in step with its animation, and resets
 * fast-forward state for combat states. At construction the processor flattens nested results once
 * and files each result's index into per-trigger queues. The animation side then calls Trigger as
 * its events fire. Each Hit takes the next group of hit results, and each PostHit takes the
 * matching group of return-fire or overwatch results, whose own nested processors play as separate
 * animation sequences. Target queries read the next hit group without consuming it and cache the
 * chosen actors in a shared set, and ProcessRemainingResults finishes whatever the animation did
 * not trigger.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using static Peltetix.SRRW.Engine.Power;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// The base controller for combat.
	/// </summary>
	public partial class CombatController : GameMonoBehaviour
	{


		////////////////////
		// NESTED CLASSES //
		////////////////////
		
		private abstract partial class CombatControllerState
		{
			/// <summary>
			/// Unsubscribes first so the input listener no longer calls these handlers, then runs
			/// the exit handler to restore normal time scale and visuals. The last call hides the
			/// 'possible' indicator that OnExitFastForwardMode has just shown, so the order of the
			/// last two steps matters.
			/// </summary>
			protected void DisconnectFromFastForwardEvents()
			{
				combatController.inputListener.OnEnterFastForwardMode -= this.OnEnterFastForwardMode;
				combatController.inputListener.OnExitFastForwardMode -= this.OnExitFastForwardMode;
				
				this.OnExitFastForwardMode();
				
				combatController.combatFastForwardPanel.ShowFastForwardPossibleDisplay(false);
			}
			
			protected void OnEnterFastForwardMode()
			{
				// Determine the speed of fast forwarding.
				int fastForwardSpeed = PlayerProfile.GetFastForwardSpeed();
				// A stored speed of 0 gives double speed; any other value gives quadruple speed.
				combatController.WorldController.FastForwardingTimeScale = (fastForwardSpeed == 0 ? 2f : 4f);
				
				// The camera effect is optional per profile, but OnExitFastForwardMode turns it
				// off whatever this setting is.
				if (PlayerProfile.GetToggleFastForwardEffect())
				{
					combatController.WorldController.EnableFastForwardingCameraEffect(true);
				}
				
				// Shows the active indicator and hides the 'possible' one; OnExitFastForwardMode
				// does the reverse.
				combatController.combatFastForwardPanel.ShowFastForwardingDisplay(true);
				combatController.combatFastForwardPanel.ShowFastForwardPossibleDisplay(false);
			}
			
			protected void OnExitFastForwardMode()
			{
				combatController.WorldController.FastForwardingTimeScale = 1;
				combatController.WorldController.EnableFastForwardingCameraEffect(false);
				
				combatController.combatFastForwardPanel.ShowFastForwardingDisplay(false);
				combatController.combatFastForwardPanel.ShowFastForwardPossibleDisplay(true);
			}
		}
		
		private partial class CombatPowerResultProcessor
		{
			/// <summary>
			/// Owning controller, used for actor lookup, HUD, combat text, world updates and
			/// starting coroutines.
			/// </summary>
			CombatController combatController;
			
			/// <summary>
			/// unitActor is the acting unit. partnerActor is null unless the two-actor constructor
			/// is given one, and is exposed as SecondaryComboUnitActor.
			/// </summary>
			private UnitActor unitActor;
			private UnitActor partnerActor;
			private CombatPowerExecution powerExecution;
			
			/// <summary>
			/// Every result, nested MultiAttack children included, in scan order. All index queues
			/// below point into this list, and processed is a parallel flag list of the same length
			/// marking which entries have been shown.
			/// </summary>
			private List<CombatPowerResult> flattenedResults;
			private List<bool> processed;
			/// <summary>
			/// Actors picked by the most recent hit or target query. GetTargetUnitActors and
			/// ProcessHit replace it, and GetTargetPositions reads it.
			/// </summary>
			private HashSet<UnitActor> lastHitActors;
			
			/// <summary>
			/// Number of Hit triggers not yet matched by a PostHit; ProcessRemainingResults drains
			/// it so each fired hit still gets its post-hit group. It goes below zero if PostHit
			/// fires more often than Hit.
			/// </summary>
			private int pendingPostHitCount;
			/// <summary>
			/// Paired queues: ScanResults appends to both together, so group k of hits and group k
			/// of post-hits come from the same scanned list. Each trigger removes from the front.
			/// </summary>
			private List<List<int>> hitResults			= new List<List<int>>();
			private List<List<int>> postHitResults		= new List<List<int>>();
			/// <summary>
			/// Non-hit queues; each matching Trigger call handles only the first remaining index.
			/// </summary>
			private List<int> moveResults				= new List<int>();
			private List<int> retreatResults			= new List<int>();
			private List<int> captureHeroResults		= new List<int>();
			private List<int> summonResults				= new List<int>();
			
			/// <summary>
			/// Nested processors for return-fire and overwatch results, keyed by the counter
			/// execution's ID and looked up when their post-hit group is handled.
			/// </summary>
			private Dictionary<string, CombatPowerResultProcessor> sequencedResultProcessors = new Dictionary<string, CombatPowerResultProcessor>();
			
			/// <summary>
			/// Single-actor form; delegates with no partner actor.
			/// </summary>
			public CombatPowerResultProcessor
			(
				CombatController combatController,
				UnitActor unitActor,
				CombatPowerExecution powerExecution,
				IList<CombatPowerResult> results
			) : this(combatController, unitActor, null, powerExecution, results) {}
			
			public CombatPowerResultProcessor
			(
				CombatController combatController,
				UnitActor unitActor,
				UnitActor partnerActor,
				CombatPowerExecution powerExecution,
				IList<CombatPowerResult> results
			)
			{
				this.combatController = combatController;
				
				this.unitActor = unitActor;
				this.partnerActor = partnerActor;
				this.powerExecution = powerExecution;
				
				// Must exist before ScanResults, which appends to it. processed is built
				// afterwards because its length is only known once nesting is flattened, giving
				// one false flag per flattened entry.
				this.flattenedResults = new List<CombatPowerResult>();
				this.ScanResults(results);
				
				this.processed = new List<bool>();
				for (int i = 0, count = this.flattenedResults.Count; i < count; i++)
				{
					this.processed.Add(false);
				}
			}
			
			/// <summary>
			/// Target-only form: no results are scanned, so flattenedResults, processed and
			/// powerExecution stay null and only the target set is seeded.
			/// </summary>
			public CombatPowerResultProcessor
			(
				CombatController combatController,
				UnitActor sourceUnitActor,
				List<UnitActor> targetUnitActors
			)
			{
				this.combatController = combatController;
				
				this.unitActor = sourceUnitActor;

				this.lastHitActors = new HashSet<UnitActor>();
				this.lastHitActors.UnionWith(targetUnitActors);
			}
			
			
			////////////////
			// PROPERTIES //
			////////////////
			
			public UnitActor UnitActor
			{
				get
				{
					return this.unitActor;
				}
			}
			
			/// <summary>
			/// Null for processors built with the target-only constructor.
			/// </summary>
			public CombatPowerExecution PowerExecution
			{
				get
				{
					return this.powerExecution;
				}
			}

			/// <summary>
			/// Same actor as UnitActor.
			/// </summary>
			public UnitActor PrimaryComboUnitActor
			{
				get
				{
					return this.unitActor;
				}
			}

			public UnitActor SecondaryComboUnitActor
			{
				get
				{
					return this.partnerActor;
				}
			}

			/// <summary>
			/// Replaces the cached targets in place. lastHitActors is null after the
			/// result-scanning constructors until ProcessHit or GetTargetUnitActors runs, so this
			/// call relies on one of those, or on the target-only constructor, having set it.
			/// </summary>
			public void SetTargetUnitActors(List<UnitActor> targetUnitActors)
			{
				this.lastHitActors.Clear();
				this.lastHitActors.UnionWith(targetUnitActors);
			}
			
			///////////////////////
			// INTERFACE METHODS //
			///////////////////////

			/// Triggers the results of the given type.
			public void Trigger(PowerTriggerType type, PowerTriggerHitType hitType)
			{
				// Trigger types not listed here do nothing. Each Move, Summon, Retreat or
				// CaptureHero trigger handles one queued result of that kind, in scan order.
				switch (type)
				{
					case PowerTriggerType.Hit:
						this.ProcessHit(hitType);
						break;
						
					case PowerTriggerType.PostHit:
						this.ProcessPostHit();
						break;
						
					case PowerTriggerType.Move:
						this.ProcessNonHit(this.moveResults);
						break;
						
					case PowerTriggerType.Summon:
						this.ProcessNonHit(this.summonResults);
						break;
						
					case PowerTriggerType.Retreat:
						this.ProcessNonHit(this.retreatResults);
						break;
						
					case PowerTriggerType.CaptureHero:
						this.ProcessNonHit(this.captureHeroResults);
						break;
				}
			}
			
			/// <summary>
			/// Plays only the hit reaction and touches no HUD or result state. With a single target
			/// the reaction goes to that target's actor. With no target it goes to every non-dead
			/// unit of the allied team when hostility is Ally, otherwise of the opposing team, so
			/// Any hostility counts as opposing here. Hit types other than Back and Down play
			/// nothing.
			/// </summary>
			public void PlayHitAnimationsOnly(PowerTriggerHitType hitType)
			{
				if (this.powerExecution.target != null)
				{
					UnitActor targetActor = this.combatController.GetUnitActor(this.powerExecution.target);
					
					switch (hitType)
					{
						case PowerTriggerHitType.Back:
							targetActor.PlayHitBackAnimation();
							break;
							
						case PowerTriggerHitType.Down:
							targetActor.PlayHitDownAnimation();
							break;
					}
				}
				else
				{
					CombatTeam team = (this.powerExecution.power.Power.Hostility == PowerHostility.Ally ? this.powerExecution.power.Unit.Allies : this.powerExecution.power.Unit.Opposition);
					
					foreach (CombatUnit unit in team.Units)
					{
						if (unit.State != CombatUnit.UnitState.Dead)
						{
							UnitActor unitActor = this.combatController.GetUnitActor(unit);
							
							switch (hitType)
							{
								case PowerTriggerHitType.Back:
									unitActor.PlayHitBackAnimation();
									break;
									
								case PowerTriggerHitType.Down:
									unitActor.PlayHitDownAnimation();
									break;
							}
						}
					}
				}
			}
			
			/// <summary>
			/// Recomputes and caches the targets shown for the next hit. Area and random powers
			/// take whole teams: allies for Ally or Any hostility, opposition for Enemy or Any, and
			/// the flag passed for the allied team is false only for OtherAOE and OtherRandom.
			/// Other powers read the front hit group without removing it, so ProcessHit later
			/// consumes the same group.
			/// </summary>
			public IReadOnlyCollection<UnitActor> GetTargetUnitActors(UnitActor sourceActor)
			{
				UnitPower power = (this.powerExecution != null ? this.powerExecution.power.Power : null);
				
				if (power != null && (power.Target == PowerTarget.AOE || power.Target == PowerTarget.OtherAOE || power.Target == PowerTarget.Random || power.Target == PowerTarget.OtherRandom))
				{
					this.lastHitActors = new HashSet<UnitActor>();
					
					if (power.Hostility == PowerHostility.Ally || power.Hostility == PowerHostility.Any)
					{
						CombatTeam team = this.powerExecution.power.Unit.Allies;
						this.lastHitActors.UnionWith(this.GetTeamActors(team, ((power.Target != PowerTarget.OtherAOE) && (power.Target != PowerTarget.OtherRandom))));
					}
					if (power.Hostility == PowerHostility.Enemy || power.Hostility == PowerHostility.Any)
					{
						CombatTeam team = this.powerExecution.power.Unit.Opposition;
						this.lastHitActors.UnionWith(this.GetTeamActors(team, true));
					}
				}
				else if (hitResults.Count > 0)
				{
					List<int> hitResultsIndexList = this.hitResults[0];
					
					this.lastHitActors = new HashSet<UnitActor>();
					
					for (int i = 0, count_0 = hitResultsIndexList.Count; i < count_0; i++)
					{
						int index = hitResultsIndexList[i];
						CombatPowerResult result = this.flattenedResults[index];
						
						if (result.type == CombatPowerResult.Type.ReturnFire || result.type == CombatPowerResult.Type.Overwatch || result.powerExecution.isVulnerabilityFollowUp) {
							// never show return fire/overwatch actor again
							continue;
						}
						
						// this hit result is an individual instance of a multishot, an AOE target, or just a single target
						
						bool matchingPowerTarget = (power == null) || result.target.MatchesPowerHostility(power);
						
                        if (matchingPowerTarget)
						{
							// Results landing on the source actor are dropped unless the power
							// targets Self, or targets Other and the execution's target is that
							// same actor.
							UnitActor hitActor = this.combatController.GetUnitActor(result.target, true);
							
							if (hitActor != null && (
								hitActor != sourceActor
								|| power.Target == PowerTarget.Self
								|| (power.Target == PowerTarget.Other && this.powerExecution.target.ID == hitActor.UnitID)
							)) {
								this.lastHitActors.Add(hitActor);
							}
						}
					}
				}
				
				// Leaves a one-element set holding the execution's target when nothing qualified.
				if (this.lastHitActors == null || this.lastHitActors.Count == 0)
				{
					// fallback
					UnitActor hitActor = this.combatController.GetUnitActor(this.powerExecution.target);
					this.lastHitActors = new HashSet<UnitActor>();
					this.lastHitActors.Add(hitActor);
				}
				
				return this.lastHitActors;
			}
			
			/// <summary>
			/// Refreshes the cached targets and converts each into the source actor's parent space,
			/// so positions line up with the source actor's own local position. Example: if both
			/// share one parent, a target at local (3,0,0) with centered set and a
			/// VisualCenterOffset of (0,1,0) yields (3,1,0). Order follows HashSet enumeration.
			/// </summary>
			public List<Vector3> GetTargetPositions(bool centered, UnitActor sourceActor)
			{
				List<Vector3> targetPositions = new List<Vector3>();
				
				// Called for its effect on lastHitActors; the returned set is that same object.
				GetTargetUnitActors(sourceActor);
				
				if (this.lastHitActors != null)
				{
					foreach (UnitActor lastHitActor in this.lastHitActors)
					{
						Vector3 localPosition = lastHitActor.transform.localPosition;
						if (centered)
						{
							localPosition += lastHitActor.VisualCenterOffset;
						}
						
						Vector3 globalPosition = lastHitActor.transform.parent.TransformPoint(localPosition);
						Vector3 relativePosition = sourceActor.transform.parent.InverseTransformPoint(globalPosition);
						
						targetPositions.Add(relativePosition);
					}
				}
				
				return targetPositions;
			}
			
			/// <summary>
			/// Drains the post-hit groups of every hit that fired without its PostHit, then sends
			/// every unmarked result through Process with the default Back hit type. This covers
			/// hit groups whose Hit never fired and unqueued non-hit results. MultiAttack parent
			/// entries and any ReturnFire or Overwatch entry reached here match no case in Process
			/// and produce nothing.
			/// </summary>
			public void ProcessRemainingResults()
			{
				while (this.pendingPostHitCount > 0)
				{
					this.ProcessPostHit();
				}
				
				for (int i = 0, count = this.flattenedResults.Count; i < count; i++)
				{
					if (!this.processed[i])
					{
						CombatPowerResult result = this.flattenedResults[i];
						this.Process(result);
					}
				}
			}
			
			
			/////////////////////
			// UTILITY METHODS //
			/////////////////////

			/// Recursively scans the results and sorts them by the trigger that processes them.
			private void ScanResults(IList<CombatPowerResult> results)
			{
				// Each call forms a single hit group and a single post-hit group from its own
				// list. A MultiAttack entry is stored in flattenedResults but filed nowhere. Its
				// children go through a recursive call whose groups are appended before this
				// call's groups, since this call adds its groups only at the end.
				List<int> hitResultsIndexList = new List<int>();
				List<int> postHitResultsIndexList = new List<int>();
				
				for (int i = 0, count_0 = results.Count; i < count_0; i++)
				{
					// Index taken before appending, so it names the entry about to be added.
					int index = this.flattenedResults.Count;
					
					this.flattenedResults.Add(results[i]);
					
					switch (results[i].type)
					{
						case CombatPowerResult.Type.Damage:
						case CombatPowerResult.Type.ApplyEffect:
						case CombatPowerResult.Type.CancelEffect:
						case CombatPowerResult.Type.ReflectDamage:
						case CombatPowerResult.Type.ArmorEffectDamage:
						case CombatPowerResult.Type.GainArmor:
						case CombatPowerResult.Type.GainShield:
						case CombatPowerResult.Type.Heal:
						case CombatPowerResult.Type.EnergyDamage:
						case CombatPowerResult.Type.EnergyGain:
						case CombatPowerResult.Type.TransferStat:
						case CombatPowerResult.Type.StaggerChange:
						case CombatPowerResult.Type.GainSquadFocus:
						case CombatPowerResult.Type.Redirection:
							hitResultsIndexList.Add(index);
							break;
							
						case CombatPowerResult.Type.Move:
							this.moveResults.Add(index);
							break;
							
						case CombatPowerResult.Type.Retreat:
							this.retreatResults.Add(index);
							break;
							
						case CombatPowerResult.Type.CaptureHero:
							this.captureHeroResults.Add(index);
							break;
							
						case CombatPowerResult.Type.MultiAttack:
							this.ScanResults(results[i].multiAttackResults);
							break;
							
						case CombatPowerResult.Type.Summon:
							this.summonResults.Add(index);
							break;
							
						case CombatPowerResult.Type.ReturnFire:
						{
							// Builds the counter-attack's own processor now, with the counter
							// unit's actor as source, so its results are flattened too. The
							// ReturnFire entry itself goes into the post-hit group.
							CombatPowerExecution returnFirePowerExecution = results[i].returnFirePowerExecution;
							UnitActor targetUnitActor = this.combatController.GetUnitActor(returnFirePowerExecution.power.Unit);
							CombatPowerResultProcessor processor = new CombatPowerResultProcessor(this.combatController, targetUnitActor, returnFirePowerExecution, results[i].returnFireResults);
							this.sequencedResultProcessors[returnFirePowerExecution.ID] = processor;
							postHitResultsIndexList.Add(index);
							break;
						}
						case CombatPowerResult.Type.Overwatch:
						{
							CombatPowerExecution overwatchPowerExecution = results[i].overwatchPowerExecution;
							UnitActor targetUnitActor = this.combatController.GetUnitActor(overwatchPowerExecution.power.Unit);
							CombatPowerResultProcessor processor = new CombatPowerResultProcessor(this.combatController, targetUnitActor, overwatchPowerExecution, results[i].overwatchResults);
							this.sequencedResultProcessors[overwatchPowerExecution.ID] = processor;
							postHitResultsIndexList.Add(index);
							break;
						}
					}
				}
				
				// Both groups are appended together or not at all, keeping the two queues aligned;
				// a list with only non-hit results adds no group.
				if (hitResultsIndexList.Count > 0 || postHitResultsIndexList.Count > 0)
				{
					this.hitResults.Add(hitResultsIndexList);
					this.postHitResults.Add(postHitResultsIndexList);
				}
			}

			/// <summary>
			/// Consumes the front hit group. Each result is marked done and shown with the given
			/// hit type. Its target actor joins the fresh lastHitActors when the target fits the
			/// power's hostility or the result has no power. Results failing that check are still
			/// shown; they only stay out of the cached set.
			/// </summary>
			private void ProcessHit(PowerTriggerHitType hitType)
			{
				// Counted even when no hit group remains, so the drain loop in
				// ProcessRemainingResults still calls ProcessPostHit for it.
				this.pendingPostHitCount++;
				
				if (this.hitResults.Count > 0)
				{
					List<int> hitResultsIndexList = this.hitResults[0];
					this.hitResults.RemoveAt(0);
					
					this.lastHitActors = new HashSet<UnitActor>();
					
					for (int i = 0, count_0 = hitResultsIndexList.Count; i < count_0; i++)
					{
						int index = hitResultsIndexList[i];
						CombatPowerResult result = this.flattenedResults[index];
						
						this.processed[index] = true;
						
						bool matchingPowerTarget = (result.powerExecution == null || result.powerExecution.power == null || result.target.MatchesPowerHostility(result.powerExecution.power.Power));
						
						if (matchingPowerTarget)
						{
							UnitActor hitActor = this.combatController.GetUnitActor(result.target);
							if (hitActor != null)
							{
								this.lastHitActors.Add(hitActor);
							}
						}

						this.Process(result, hitType);
					}
				}
			}
			
			/// <summary>
			/// Consumes the front post-hit group. ReturnFire and Overwatch entries show countered
			/// text over the counter unit. If that unit's asset maps an animation for the counter
			/// power's ID, the nested processor from ScanResults is played as its own coroutine;
			/// otherwise the entry ends after the text. Other result types here are only marked
			/// done.
			/// </summary>
			private void ProcessPostHit()
			{
				// Decremented first, so the drain loop in ProcessRemainingResults ends even when
				// no group is left.
				this.pendingPostHitCount--;
				
				if (this.postHitResults.Count > 0)
				{
					List<int> postHitResultIndexList = this.postHitResults[0];
					this.postHitResults.RemoveAt(0);
					
					for (int i = 0, count_0 = postHitResultIndexList.Count; i < count_0; i++)
					{
						int index = postHitResultIndexList[i];
						CombatPowerResult result = this.flattenedResults[index];
						
						this.processed[index] = true;
						
						// special case
						switch (result.type)
						{
							case CombatPowerResult.Type.ReturnFire:
							{
								UnitActor returnFireUnitActor = this.combatController.GetUnitActor(result.returnFirePowerExecution.power.Unit);
								this.combatController.combatTextController.ShowCountered(returnFireUnitActor);
								if (!returnFireUnitActor.UnitAsset.powerAnimationMapping.ContainsKey(result.returnFirePowerExecution.power.Power.Power.ID)) {
									continue;
								}
								CombatPowerResultProcessor processor = this.sequencedResultProcessors[result.returnFirePowerExecution.ID];

								this.combatController.StartCoroutine(this.combatController.SequencePowerAnimation(processor));
								break;
							}
							case CombatPowerResult.Type.Overwatch:
							{
								UnitActor overwatchUnitActor = this.combatController.GetUnitActor(result.overwatchPowerExecution.power.Unit);
								this.combatController.combatTextController.ShowCountered(overwatchUnitActor);
								if (!overwatchUnitActor.UnitAsset.powerAnimationMapping.ContainsKey(result.overwatchPowerExecution.power.Power.Power.ID)) {
									continue;
								}
								CombatPowerResultProcessor processor = this.sequencedResultProcessors[result.overwatchPowerExecution.ID];

								this.combatController.StartCoroutine(this.combatController.SequencePowerAnimation(processor));
								break;
							}
						}
					}
				}
			}

			/// <summary>
			/// Handles only the front index, so two queued moves need two Move triggers; an empty
			/// list makes the trigger a no-op.
			/// </summary>
			private void ProcessNonHit(List<int> list)
			{
				if (list.Count > 0)
				{
					int index = list[0];
					list.RemoveAt(0);

					CombatPowerResult result = this.flattenedResults[index];
					this.Process(result);
					this.processed[index] = true;
				}
			}
			
			/// <summary>
			/// Routes one result to HUD, combat text, world or timeline updates. hitType defaults
			/// to Back for callers outside a hit, such as non-hit triggers and
			/// ProcessRemainingResults. Most branches do nothing when the target has no actor.
			/// </summary>
			private void Process(CombatPowerResult result, PowerTriggerHitType hitType = PowerTriggerHitType.Back)
			{
				switch (result.type)
				{
					case CombatPowerResult.Type.Damage:
					case CombatPowerResult.Type.EnergyDamage:
					case CombatPowerResult.Type.EnergyGain:
						// The critical flag passed is suppressed when the power's data blocks crit
						// announcements. The flag after guardian is true only when the source
						// execution is neither return fire nor overwatch.
						this.ProcessDamage(result.target, result.damage, result.elementalDamage, result.totalArmorDamage, result.totalDamageThroughArmor, result.armorBroken, result.shieldDamage, result.totalDamageThroughShield, result.shieldsDowned, result.timeDamage, result.energyGain, result.energyDamage, result.firstStrike, (result.powerExecution.power.Power.Power.PowerData.blockUICritAnnoucement == false && result.criticalHit), result.interrupted, result.killed, result.guarded, result.guardian, (!result.powerExecution.isReturnFire && !result.powerExecution.isOverwatch), hitType, result.reflectSource, result.exploitedVulnerabilities, result.brokeTimeDamageThreshold);
						break;
						
					case CombatPowerResult.Type.ReflectDamage:
						// Reflected damage passes false for first strike, critical, interrupted
						// and guarded, and null for guardian, so only amounts and kill state carry
						// over.
						this.ProcessDamage(result.target, result.damage, result.elementalDamage, result.totalArmorDamage, result.totalDamageThroughArmor, result.armorBroken, result.shieldDamage, result.totalDamageThroughShield, result.shieldsDowned, result.timeDamage, result.energyGain, result.energyDamage, false, false, false, result.killed, false, null, (!result.powerExecution.isReturnFire && !result.powerExecution.isOverwatch), hitType, result.reflectSource, result.exploitedVulnerabilities, result.brokeTimeDamageThreshold);
						break;
						
					case CombatPowerResult.Type.ArmorEffectDamage:
						if (this.combatController.GetUnitActor(result.target) != null)
						{
							this.combatController.combatHUDController.RefreshUnitHUDControllersArmor(result.target);
							this.combatController.combatHUDController.RefreshUnitHUDControllersEffects(result.target);
						}
						break;
					
					case CombatPowerResult.Type.ApplyEffect:
					{
						UnitActor affectedActor = this.combatController.GetUnitActor(result.target);
						if (affectedActor == null)
						{
							break;
						}
						
						this.combatController.RefreshUnitActorEffects(result.target);
						this.combatController.combatHUDController.RefreshUnitHUDControllers(result.target);
						// ApplyEffect refreshes the whole HUD and passes true then false as the
						// two flags after the effect; CancelEffect refreshes only effects and
						// passes false then true.
						this.combatController.combatTextController.ShowEffect(affectedActor, result.target, result.effect, true, false, true);
						break;
					}
						
					case CombatPowerResult.Type.CancelEffect:
					{
						UnitActor affectedActor = this.combatController.GetUnitActor(result.target);
						if (affectedActor == null)
						{
							break;
						}
						
						this.combatController.RefreshUnitActorEffects(result.target);
						this.combatController.combatHUDController.RefreshUnitHUDControllersEffects(result.target);
						this.combatController.combatTextController.ShowEffect(affectedActor, result.target, result.effect, false, true, true);
						break;
					}
					
					case CombatPowerResult.Type.GainArmor:
					{
						UnitActor affectedActor = this.combatController.GetUnitActor(result.target);
						if (affectedActor == null)
						{
							break;
						}
						
						this.combatController.combatHUDController.RefreshUnitHUDControllersArmor(result.target);
						this.combatController.combatTextController.ShowArmorGain(affectedActor, result.armorAmount);
						
						break;
					}
						
					case CombatPowerResult.Type.GainShield:
					{
						UnitActor affectedActor = this.combatController.GetUnitActor(result.target);
						if (affectedActor == null)
						{
							break;
						}
						
						this.combatController.combatHUDController.RefreshUnitHUDControllersShields(result.target);
						this.combatController.combatTextController.ShowShieldGain(affectedActor, result.shieldAmount);
						
						break;
					}

					case CombatPowerResult.Type.Heal:
					{
						UnitActor affectedActor = this.combatController.GetUnitActor(result.target);
						if (affectedActor == null)
						{
							break;
						}

						this.combatController.combatHUDController.RefreshUnitHUDControllersHealth(result.target);
						this.combatController.combatTextController.ShowHeal(affectedActor, result.healAmount);

						break;
					}

					case CombatPowerResult.Type.Move:
					{
						UnitActor unitActor = this.combatController.GetUnitActor(result.target);
						if (unitActor == null)
						{
							break;
						}
						
						// The world position is set first, then the HUD is cleared and rebuilt at
						// the new position with the same actor.
						this.combatController.WorldController.SetUnitPosition(unitActor, result.position);
						
						unitActor.PlayReturnAnimation(0.5f);
						
						this.combatController.combatHUDController.ClearHUD(result.target);
						this.combatController.combatHUDController.Configure(result.target, result.position, unitActor);
						
						break;
					}
						
					case CombatPowerResult.Type.Retreat:
					{
						UnitActor unitActor = this.combatController.GetUnitActor(result.target);
						if (unitActor == null)
						{
							break;
						}

						this.combatController.combatHUDController.ClearHUD(result.target);
						// Retreat and CaptureHero differ only in the last flag given to
						// RemoveUnit: false here, true for capture.
						this.combatController.RemoveUnit(result.target, true, false);
							
						break;
					}

					case CombatPowerResult.Type.CaptureHero:
					{
						UnitActor unitActor = this.combatController.GetUnitActor(result.target);
						if (unitActor == null)
						{
							break;
						}

						this.combatController.combatHUDController.ClearHUD(result.target);
						this.combatController.RemoveUnit(result.target, true, true);
							
						break;
					}

					case CombatPowerResult.Type.Summon:
						// Uses only the result position; no actor lookup happens before adding.
						this.combatController.AddUnit(result.position, true);
						break;
							
					case CombatPowerResult.Type.TransferStat:
					{
						// Producer is the unit using the power and victim is the result target.
						// Both need actors or nothing is shown, removals included.
						CombatUnit producer = result.powerExecution.power.Unit;
						UnitActor producerActor = this.combatController.GetUnitActor(producer);
							
						CombatUnit victim = result.target;
						UnitActor victimActor = this.combatController.GetUnitActor(victim);
							
						if (producerActor == null || victimActor == null)
						{
							break;
						}
							
						// The stat refreshed on both units and the transfer text follow the
						// transfer type. An unlisted type refreshes nothing, but the kill handling
						// below still runs.
						switch (result.transferType)
						{
							case CombatPowerResult.TransferType.Health:
							this.combatController.combatHUDController.RefreshUnitHUDControllersHealth(producer);
							this.combatController.combatHUDController.RefreshUnitHUDControllersHealth(victim);
							this.combatController.combatTextController.ShowHealthTransfer(producerActor, victimActor, result.transferAmount);
							break;
								
							case CombatPowerResult.TransferType.Armor:
							this.combatController.combatHUDController.RefreshUnitHUDControllersArmor(producer);
							this.combatController.combatHUDController.RefreshUnitHUDControllersArmor(victim);
							this.combatController.combatTextController.ShowArmorTransfer(producerActor, victimActor, result.transferAmount);
							break;
								
							case CombatPowerResult.TransferType.Shield:
							this.combatController.combatHUDController.RefreshUnitHUDControllersShields(producer);
							this.combatController.combatHUDController.RefreshUnitHUDControllersShields(victim);
							this.combatController.combatTextController.ShowShieldTransfer(producerActor, victimActor, result.transferAmount);
							break;
								
							case CombatPowerResult.TransferType.Energy:
							this.combatController.combatHUDController.RefreshUnitHUDControllersEnergy(producer);
							this.combatController.combatHUDController.RefreshUnitHUDControllersEnergy(victim);
							this.combatController.combatTextController.ShowEnergyTransfer(producerActor, victimActor, result.transferAmount, producer.Unit.EnergyType);
							break;
						}
							
						// Victim and producer are removed independently, and the killed-portrait
						// animation runs once after either or both removals.
						if (result.killed == true)
						{
							this.combatController.RemoveUnit(victim, false, false);
						}
							
						if (result.killedSelf == true)
						{
							this.combatController.RemoveUnit(producer, false, false);
						}
							
						if (result.killed == true || result.killedSelf == true)
						{
							this.combatController.combatTimelineController.PlayAllKilledPortraitAnimations();
						}
							
						break;
					}
					
					case CombatPowerResult.Type.StaggerChange:
					{
						CombatUnit unit =  result.target;
						// Stagger is shown through the target's own current execution on the
						// timeline, not through this processor's execution.
						combatController.combatTimelineController.UpdatePortraitStagger(unit.CurrentPowerExecution);
						break;
					}
					
					case CombatPowerResult.Type.GainSquadFocus:
					{
						int amount = result.squadFocusGained;
						combatController.combatHUDController.PlayNewSquadPointsAcquiredAnimation(amount);
						break;
					}

					case CombatPowerResult.Type.Redirection:
					{
						CombatUnit producer = result.powerExecution.power.Unit;
						UnitActor producerActor = this.combatController.GetUnitActor(producer);
						if (producerActor != null)
						{
							// The taunt text appears over the power's user, not over the result
							// target.
							this.combatController.combatTextController.ShowTaunted(producerActor);
						}
						break;
					}
				}
			}
		}
	}
}
