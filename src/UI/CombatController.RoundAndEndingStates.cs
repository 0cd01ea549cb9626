/*
 * Holds the combat controller states that run between power executions and at the end of a fight.
 * Each state is entered, runs Process, and hands control on through GoToState, BackToReady or
 * WaitThenGoBackToReady. Most states pass a combat event to the engine with ProcessCombatEvent and
 * then mirror the result in the HUD, timeline and floating text. AdvanceRoundState animates the
 * clock before applying its round event, then moves on to AnimateTimelineFillBarState. EndingState
 * listens for the game's victory, retreat and defeat events and runs one substate at a time, each
 * owning a results panel and its input handlers.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Camaraderie = Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using Cinemachine;
using System;
using DG.Tweening;
using static Peltetix.SRRW.UI.ControllerSupport;
using TMPro;
using UnityEngine.UI;
using System.Linq;

namespace Peltetix.SRRW.UI
{
	public partial class CombatController : GameMonoBehaviour
	{
		/// <summary>
		/// Advances the displayed combat clock by the event's seconds over several frames, and
		/// applies the event to the engine only after the whole span has been shown.
		/// </summary>
		private class AdvanceRoundState : CombatControllerState
		{
			private AdvanceRoundEvent advanceRoundEvent;
			/// <summary>
			/// Seconds of the event still to be shown. It counts down each frame and lands on
			/// exactly zero because the last step is clamped.
			/// </summary>
			private float remainingSeconds;

			public AdvanceRoundState(CombatController combatController, AdvanceRoundEvent advanceRoundEvent) : base(combatController)
			{
				this.advanceRoundEvent = advanceRoundEvent;
				this.remainingSeconds = advanceRoundEvent.seconds;
			}

			public override void Enter()
			{
				base.Enter();

				// Fast-forward hooks are live only while this state is active, since Exit removes
				// them again.
				ConnectToFastForwardEvents();
			}

			public override void Exit()
			{
				base.Exit();

				DisconnectFromFastForwardEvents();
			}

			public override void Process() { combatController.StartCoroutine(ProcessCoroutine()); }

			protected IEnumerator ProcessCoroutine()
			{
				// Engine time is read once into locals, and only these locals advance inside the
				// loop.
				int rounds = this.Combat.Time.Rounds;
				float seconds = this.Combat.Time.Seconds;
				while (this.remainingSeconds > 0)
				{
					// Yielding first spreads the countdown over frames, with one step per frame.
					yield return null;

					// The time scale is floored at 1, so the clock never runs slower than real
					// time. A scale of 3 at 0.02 seconds per frame advances 0.06 seconds.
					float deltaTime = Time.deltaTime * Mathf.Max(1, this.combatController.Game.Rules.combatTimeScale);
					if (deltaTime > this.remainingSeconds)
					{
						deltaTime = this.remainingSeconds;
					}
					this.remainingSeconds -= deltaTime;
					seconds += deltaTime;
					// Whole minutes carry into rounds and the remainder stays as seconds. For
					// example, 55 seconds plus a 10 second step gives one more round and 5
					// seconds.
					rounds = rounds + Mathf.FloorToInt(seconds / 60f);
					seconds %= 60f;

					// Listeners get the running display time every frame, not the event's target
					// time.
					this.combatController.OnCombatTimeElapsed.Invoke(rounds, seconds);
				}
				// The event reaches the engine only after the countdown has finished. An event
				// with zero seconds skips the loop and is applied on the first run of the
				// coroutine.
				this.Combat.ProcessCombatEvent(this.advanceRoundEvent);
				this.combatController.GoToState(new AnimateTimelineFillBarState(this.combatController));
			}
		}

		/// <summary>
		/// Shows how far into the current round the clock is on the timeline's fill bar. Once the
		/// animation completes it waits a blink beat and returns to ready, and it does so right
		/// away when no animation is played.
		/// </summary>
		private class AnimateTimelineFillBarState : CombatControllerState
		{
			public AnimateTimelineFillBarState(CombatController combatController) : base(combatController)
			{ }

			public override void Enter()
			{
				base.Enter();

				// Subscribed in Enter and removed in Exit, so a completion raised after this state
				// is left no longer reaches it.
				combatController.combatTimelineController.OnFillBarAnimationComplete += OnFillBarAnimationComplete;

				ConnectToFastForwardEvents();
			}

			public override void Exit()
			{
				base.Exit();

				combatController.combatTimelineController.OnFillBarAnimationComplete -= OnFillBarAnimationComplete;

				DisconnectFromFastForwardEvents();
			}

			public override void Process()
			{
				// The fill is the fraction of a 60 second round already elapsed; for example, 15
				// seconds gives 0.25.
				float fillAmount = combatController.combat.Time.Seconds / 60f;
				if (fillAmount > 0f)
				{
					combatController.combatTimelineController.PlayFillBarAnimation(fillAmount);
					return;
				}
				// At exactly zero seconds, the bar fills completely only if a timeline-visible
				// power execution is due at second zero of the round after the displayed one. The
				// first such execution found ends the search.
				if (fillAmount == 0f)
				{
					foreach (ScheduledAction scheduledAction in combatController.combat.GetScheduledActions())
					{
						ScheduledAction.Type type = scheduledAction.type;
						if (type == ScheduledAction.Type.PowerExecution)
						{
							CombatPowerExecution powerExecution = scheduledAction.powerExecution;
							if (!powerExecution.power.Power.Power.PowerData.blockUITimelineEntry)
							{
								CombatTime executionTime = combatController.combat.GetPowerScenario(powerExecution).powerExecutionTime;
								if (executionTime.Rounds == combatController.combatTimelineController.CurrentDisplayedRound + 1 && executionTime.Seconds == 0)
								{
									combatController.combatTimelineController.PlayFillBarAnimation(1f);
									return;
								}
							}
						}
					}
				}
				// Reached when no animation was started, so the state still moves on without
				// waiting for a completion event.
				OnFillBarAnimationComplete();
			}
			private void OnFillBarAnimationComplete() { WaitThenGoBackToReady(BLINK_BEAT_LENGTH); }
		}

		/// <summary>
		/// Applies a cooldown event to the engine and goes straight back to ready, with no extra
		/// display.
		/// </summary>
		private class CooldownPowerState : CombatControllerState
		{
			private CooldownPowerEvent cooldownPowerEvent;

			public CooldownPowerState(CombatController combatController, CooldownPowerEvent warmupPowerEvent) : base(combatController)
			{
				this.cooldownPowerEvent = warmupPowerEvent;
			}

			public override void Process()
			{
				this.Combat.ProcessCombatEvent(this.cooldownPowerEvent);
				BackToReady();
			}
		}

		/// <summary>
		/// While active, this state hides all combat UI and turns off combat input. Process does
		/// nothing, so the controller stays here until another state is chosen from elsewhere.
		/// </summary>
		private class DisconnectedState : CombatControllerState
		{
			public DisconnectedState(CombatController combatController) : base(combatController)
			{}

			public override void Enter()
			{
				base.Enter();

				combatController.GameController.ToggleCombatInputListener(false);
				combatController.combatTimelineController.SetVisible(false);
				combatController.combatHUDController.ShowAllCornerHUDs(false);
				combatController.combatHUDController.ShowAllFieldHUDs(false);
				combatController.combatHUDController.SetVisible(false);
				combatController.combatTextController.gameObject.SetActive(false);
				combatController.combatSquadLogosAnimator.gameObject.SetActive(false);
				combatController.combatFastForwardPanel.SetVisible(false);
			}

			public override void Exit()
			{
				base.Exit();

				// Leaving turns combat input and floating text back on, reconfigures the
				// fast-forward panel with the "FastForward" action and reinitialises the action
				// name animator.
				combatController.GameController.ToggleCombatInputListener(true);
				combatController.combatTextController.gameObject.SetActive(true);
				combatController.combatFastForwardPanel.Configure(combatController.inputListener, "FastForward");
				combatController.combatFastForwardPanel.SetVisible(true);

				combatController.combatActionNameAnimator.Init();
			}

			public override void Process()
			{ }
		}

		/// <summary>
		/// Applies an effect expiry event and, only if the engine accepted it, refreshes each
		/// expired effect's HUD icons and shows its floating text. The controller returns to ready
		/// either way.
		/// </summary>
		private class EffectExpiryState : CombatControllerState
		{
			private EffectExpiryEvent effectExpiryEvent;

			public EffectExpiryState(CombatController combatController, EffectExpiryEvent effectExpiryEvent) : base(combatController)
			{
				this.effectExpiryEvent = effectExpiryEvent;
			}

			public override void Process()
			{
				if (this.Combat.ProcessCombatEvent(this.effectExpiryEvent))
				{
					foreach (CombatUnitEffect effect in this.effectExpiryEvent.effects)
					{
						UnitActor unitActor = combatController.GetUnitActor(effect.Unit);
						combatController.combatHUDController.RefreshUnitHUDControllersEffects(effect.Unit);
						combatController.combatTextController.ShowEffect(unitActor, effect.Unit, effect.Effect.Effect);
					}
				}

				BackToReady();
			}
		}

		/// <summary>
		/// Applies an effect tick event. If the engine accepted it, shows what each ticking effect
		/// did this round: gains and losses on the target, energy changes, elemental damage and
		/// transfers from the source unit.
		/// </summary>
		private class EffectTicksState : CombatControllerState
		{
			private EffectTicksEvent effectTicksEvent;

			public EffectTicksState(CombatController combatController, EffectTicksEvent effectTicksEvent) : base(combatController)
			{
				this.effectTicksEvent = effectTicksEvent;
			}

			public override void Process()
			{
				if (this.Combat.ProcessCombatEvent(this.effectTicksEvent))
				{
					for (int i = 0, end = this.effectTicksEvent.TickEffects.Count; i < end; i++)
					{
						CombatUnitEffect unitEffect = this.effectTicksEvent.TickEffects[i];
						EffectData effect = unitEffect.Effect.Effect.EffectData;
						UnitActor targetActor = combatController.GetUnitActor(unitEffect.Unit);
						// Either actor may be null. A missing target skips all feedback for that
						// effect, while a missing source skips only the transfer display.
						UnitActor sourceActor = combatController.GetUnitActor(unitEffect.SourceUnit);

						if (targetActor != null)
						{
							// Each per-round amount is shown only when it is at least 1. Every
							// amount shown replays the effect animation on the target, so an
							// effect with several amounts plays its animation several times.
							if (effect.shieldGainPerRound >= 1)
							{
								combatController.combatTextController.ShowShieldGain(targetActor, effect.shieldGainPerRound);
								combatController.combatHUDController.RefreshUnitHUDControllersShields(unitEffect.Unit);
								combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
							}

							if (effect.shieldDamagePerRound >= 1)
							{
								combatController.combatTextController.ShowShieldDamage(targetActor, effect.shieldDamagePerRound, unitEffect.Unit.Unit.ShieldCap, true);
								combatController.combatHUDController.RefreshUnitHUDControllersShields(unitEffect.Unit);
								combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
							}

							if (effect.armorGainPerRound >= 1)
							{
								combatController.combatTextController.ShowArmorGain(targetActor, effect.armorGainPerRound);
								combatController.combatHUDController.RefreshUnitHUDControllersArmor(unitEffect.Unit);
								combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
							}

							if (effect.armorDamagePerRound >= 1)
							{
								combatController.combatTextController.ShowArmorDamage(targetActor, effect.armorDamagePerRound, unitEffect.Unit.Unit.ArmorMax, true);
								combatController.combatHUDController.RefreshUnitHUDControllersArmor(unitEffect.Unit);
								combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
							}

							if (effect.healPerRound >= 1f)
							{
								combatController.combatTextController.ShowHeal(targetActor, effect.healPerRound);
								combatController.combatHUDController.RefreshUnitHUDControllersHealth(unitEffect.Unit);
								combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
							}

							if (effect.damagePerRound >= 1f)
							{
								combatController.combatTextController.ShowDamage(targetActor, effect.damagePerRound, unitEffect.Unit.Unit.MaximumHealth, 0, doQueue: true);
								combatController.combatHUDController.RefreshUnitHUDControllersHealth(unitEffect.Unit);
								combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
							}

							// Energy
							if (unitEffect.Unit.Unit.EnergyType != null)
							{
								// Energy is worked out again for display from the effect data: a
								// percent of maximum energy plus a flat amount, rounded up or down
								// according to the energy type. For example, 10 percent of 50 plus
								// 2 gives 7.
								float energyDamage = effect.energyDamagePercentPerRound * unitEffect.Unit.Unit.MaximumEnergy * 0.01f + effect.energyDamageAbsolutePerRound;
								energyDamage = unitEffect.Unit.Unit.EnergyType.roundUp ? MathExtensions.Ceil(energyDamage) : MathExtensions.Floor(energyDamage);

								float energyGain = effect.energyGainPercentPerRound * unitEffect.Unit.Unit.MaximumEnergy * 0.01f + effect.energyGainAbsolutePerRound;
								energyGain = unitEffect.Unit.Unit.EnergyType.roundUp ? MathExtensions.Ceil(energyGain) : MathExtensions.Floor(energyGain);

								float diff = energyGain + energyDamage;
								// Only a net change of at least 1 in either direction is shown,
								// and only then is the energy bar refreshed.
								if (diff <= -1 || diff >= 1)
								{
									combatController.combatTextController.ShowEnergyDamage(targetActor, diff, unitEffect.Unit.Unit.MaximumEnergy, unitEffect.Unit.Unit.EnergyType, true);
									combatController.combatHUDController.RefreshUnitHUDControllersEnergy(unitEffect.Unit);
									combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
								}
							}

							// Squad Focus
							if (effect.squadFocusPerRound != 0)
							{
								// Squad focus gets no floating text; only the player's squad focus
								// readout is refreshed from the game's resources and the squad's
								// limit.
								combatController.combatHUDController.RefreshPlayerSquadFocus(combatController.Game.PlayerResources[combatController.Game.SquadFocusResourceType], combatController.Game.PlayerSquad.SquadFocusLimit);
							}

							for (int i2 = 0, end2 = unitEffect.Effect.Effect.ElementalTypes.Count; i2 < end2; i2++)
							{
								ElementalType elemental = unitEffect.Effect.Effect.ElementalTypes[i2];
								float elementalDamage = unitEffect.Effect.Effect.GetElementalDamagePerRound(elemental);
								float resist = unitEffect.Effect.Unit.GetElementalResistance(elemental);
								// The elemental damage shown is the per-round amount minus the
								// resistance, never below zero. For example, 12 against a
								// resistance of 5 shows 7.
								float diff = MathExtensions.ClampMin(elementalDamage - resist, 0);
								combatController.combatTextController.ShowElementalDamage(targetActor, elemental.ID, diff, unitEffect.Unit.Unit.MaximumHealth);
								combatController.combatHUDController.RefreshUnitHUDControllersHealth(unitEffect.Unit);
							}

							if (sourceActor != null)
							{
								// Transfers are looked up by the ticking effect. Each one found
								// shows a text from source to target, refreshes both units' bars
								// and plays the animation on both actors.
								if (this.effectTicksEvent.HealthTransfers.ContainsKey(unitEffect))
								{
									combatController.combatTextController.ShowHealthTransfer(sourceActor, targetActor, this.effectTicksEvent.HealthTransfers[unitEffect]);
									combatController.combatHUDController.RefreshUnitHUDControllersHealth(unitEffect.SourceUnit);
									combatController.combatHUDController.RefreshUnitHUDControllersHealth(unitEffect.Unit);
									combatController.WorldController.PlayEffectAnimation(sourceActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.SourceUnit.Unit.UnitClassData.unitSize);
									combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
								}

								if (this.effectTicksEvent.ArmorTransfers.ContainsKey(unitEffect))
								{
									combatController.combatTextController.ShowArmorTransfer(sourceActor, targetActor, this.effectTicksEvent.ArmorTransfers[unitEffect]);
									combatController.combatHUDController.RefreshUnitHUDControllersArmor(unitEffect.SourceUnit);
									combatController.combatHUDController.RefreshUnitHUDControllersArmor(unitEffect.Unit);
									combatController.WorldController.PlayEffectAnimation(sourceActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.SourceUnit.Unit.UnitClassData.unitSize);
									combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
								}

								if (this.effectTicksEvent.ShieldTransfers.ContainsKey(unitEffect))
								{
									combatController.combatTextController.ShowShieldTransfer(sourceActor, targetActor, this.effectTicksEvent.ShieldTransfers[unitEffect]);
									combatController.combatHUDController.RefreshUnitHUDControllersShields(unitEffect.SourceUnit);
									combatController.combatHUDController.RefreshUnitHUDControllersShields(unitEffect.Unit);
									combatController.WorldController.PlayEffectAnimation(sourceActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.SourceUnit.Unit.UnitClassData.unitSize);
									combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
								}

								if (this.effectTicksEvent.EnergyTransfers.ContainsKey(unitEffect))
								{
									combatController.combatTextController.ShowEnergyTransfer(sourceActor, targetActor, this.effectTicksEvent.EnergyTransfers[unitEffect], unitEffect.SourceUnit.Unit.EnergyType);
									combatController.combatHUDController.RefreshUnitHUDControllersEnergy(unitEffect.SourceUnit);
									combatController.combatHUDController.RefreshUnitHUDControllersEnergy(unitEffect.Unit);
									combatController.WorldController.PlayEffectAnimation(sourceActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.SourceUnit.Unit.UnitClassData.unitSize);
									combatController.WorldController.PlayEffectAnimation(targetActor, unitEffect.Effect.Effect.EffectData.effectAnimation, unitEffect.Unit.Unit.UnitClassData.unitSize);
								}
							}

							// A stagger change only refreshes the stagger shown on the portrait
							// for the unit's current power execution.
							if (effect.staggerChangePerRound != 0)
							{
								combatController.combatTimelineController.UpdatePortraitStagger(unitEffect.Unit.CurrentPowerExecution);
							}
						}
						// Runs once for each ticking effect, including effects whose target has no
						// actor, and plays whatever texts have been queued so far.
						combatController.StartCoroutine(combatController.combatTextController.ShowQueuedDamageTexts(0.2f));
					}
				}
				BackToReady();
			}
		}

		private partial class EndingState : CombatControllerState
		{
			/// <summary>
			/// The active ending substate, which is null before an outcome arrives and after Exit.
			/// </summary>
			private EndingSubstate substate;
			private NavigableButtonGroup buttonGroup;
			private bool disableInput;
			private bool exitImmediately;

			/// <summary>
			/// With exitImmediately set to true, the ending skips any results panel and ends the
			/// combat as soon as the state is entered.
			/// </summary>
			public EndingState(CombatController combatController, bool exitImmediately = false) : base(combatController)
			{
				this.exitImmediately = exitImmediately;
			}

			public override void Enter()
			{
				// Outcome handlers are attached before BeginEndingCombat is called, so an outcome
				// raised during that call would already reach them.
				this.Combat.Game.OnCombatVictory += OnCombatVictory;
				this.Combat.Game.OnCombatRetreat += OnCombatRetreat;
				this.Combat.Game.OnCombatDefeat += OnCombatDefeat;
				combatController.Game.BeginEndingCombat();
				// Time scales are reset to 1 and fast-forward mode is left, so the ending plays at
				// normal speed.
				combatController.WorldController.CombatPowerTimeScale = 1f;
				combatController.WorldController.UIEffectTimeScale = 1f;
				OnExitFastForwardMode();
				combatController.combatFastForwardPanel.ShowFastForwardPossibleDisplay(false);
				combatController.combatTimelineController.PlayAllRemovePortraitAnimations();
				combatController.combatTimelineController.ClearHiddenPortraitsFromCollatedWindows();
				combatController.combatTimelineController.PlayEndOfRoundFillBarAnimation();
				if (exitImmediately)
				{
					combatController.StartCoroutine(GoToSubstate(new EndingImmediateSubstate(this)));
				}
			}

			public override void Exit()
			{
				// Exit tears down whichever substate is active by switching to null.
				combatController.StartCoroutine(GoToSubstate(null));
				this.Combat.Game.OnCombatVictory -= OnCombatVictory;
				this.Combat.Game.OnCombatRetreat -= OnCombatRetreat;
				this.Combat.Game.OnCombatDefeat -= OnCombatDefeat;
			}

			private void OnCombatVictory(Combat combat, Squad enemySquad, ResourceCollection rewardedResources, List<Unit> rewardedUnits, List<Equipment> rewardedEquipment, Engine.Camaraderie.CamaraderieCard rewardedCamaraderieCard, Unit unitRewarded, Dictionary<SRRWGame.UnlockType, List<string>> rewardedUnlocks)
			{
				combatController.StartCoroutine(GoToSubstate(new EndingVictorySubstate(this, combat, enemySquad, rewardedResources, rewardedUnits, rewardedEquipment, rewardedCamaraderieCard, unitRewarded, rewardedUnlocks)));
			}

			private void OnCombatRetreat(Combat combat, Squad enemySquad)
			{
				combatController.StartCoroutine(GoToSubstate(new EndingRetreatSubstate(this)));
			}

			private void OnCombatDefeat(Combat combat, Squad enemySquad)
			{
				combatController.StartCoroutine(GoToSubstate(new EndingDefeatSubstate(this)));
			}

			/// <summary>
			/// Switches substates one at a time. The old substate's Exit coroutine is waited on
			/// before the new one is stored and its Enter runs, and passing null only exits the
			/// current one.
			/// </summary>
			private IEnumerator GoToSubstate(EndingSubstate next)
			{
				if (this.substate != null)
				{
					yield return this.substate.Exit();
				}
				this.substate = next;
				if (this.substate != null)
				{
					yield return this.substate.Enter();
				}
			}

			private class EndingDefeatSubstate : EndingSubstate
			{
				public EndingDefeatSubstate(EndingState endingState) : base(endingState) { }

				/// <summary>
				/// Shows the defeat panel and sends confirm and directional input to its button
				/// group. Calling OnInputSchemeChanged once at the start highlights the default
				/// button right away for non-keyboard schemes.
				/// </summary>
				public override IEnumerator Enter()
				{
					combatController.inputListener.OnConfirm += OnConfirmButtonPressed;
					combatController.inputListener.OnDirectionalInput += OnDirectionalInput;
					combatController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
					combatController.combatDefeatPanel.CloseButton.OnSelected += CloseButton_OnSelected;
					combatController.combatDefeatPanel.SetVisible(true);
					OnInputSchemeChanged(combatController.inputListener.CurrentInputScheme);
					yield break;
				}

				/// <summary>
				/// Every handler attached in Enter is detached here, so input stops reaching the
				/// panel once it is hidden.
				/// </summary>
				public override IEnumerator Exit()
				{
					combatController.inputListener.OnConfirm -= OnConfirmButtonPressed;
					combatController.inputListener.OnDirectionalInput -= OnDirectionalInput;
					combatController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
					combatController.combatDefeatPanel.CloseButton.OnSelected -= CloseButton_OnSelected;
					combatController.combatDefeatPanel.SetVisible(false);
					yield break;
				}

				private void OnConfirmButtonPressed() { combatController.combatDefeatPanel.ButtonGroup.SelectHighlightedButton(); }
				private void OnDirectionalInput(Vector2 input) { combatController.combatDefeatPanel.ButtonGroup.NavigateTowards(input); }
				private void OnInputSchemeChanged(GameInputScheme scheme)
				{
					if (scheme != GameInputScheme.KeyboardMouse)
					{
						combatController.combatDefeatPanel.ButtonGroup.NavigateToDefaultButton();
					}
				}

				/// <summary>
				/// Selecting the close button clears its selected state and ends the combat; a
				/// deselect does nothing.
				/// </summary>
				private void CloseButton_OnSelected(NavigableButton button, bool isSelected)
				{
					if (isSelected)
					{
						button.Select(false);
						EndCombat();
					}
				}
			}

			/// <summary>
			/// Ends the combat on entry with no panel or input. This is the substate used when the
			/// ending state was created with exitImmediately.
			/// </summary>
			private class EndingImmediateSubstate : EndingSubstate
			{
				public EndingImmediateSubstate(EndingState endingState) : base(endingState) { }

				public override IEnumerator Enter()
				{
					EndCombat();
					yield break;
				}
			}

			private partial class EndingRetreatSubstate : EndingSubstate
			{
				public EndingRetreatSubstate(EndingState endingState) : base(endingState) { }

				/// <summary>
				/// Works like the defeat substate but with the retreat panel: input goes to its
				/// button group, and its close button is watched while the panel is shown.
				/// </summary>
				public override IEnumerator Enter()
				{
					combatController.inputListener.OnConfirm += OnConfirmButtonPressed;
					combatController.inputListener.OnDirectionalInput += OnDirectionalInput;
					combatController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
					combatController.combatRetreatPanel.CloseButton.OnSelected += CloseButton_OnSelected;
					combatController.combatRetreatPanel.SetVisible(true);
					OnInputSchemeChanged(combatController.inputListener.CurrentInputScheme);
					yield break;
				}

				public override IEnumerator Exit()
				{
					combatController.inputListener.OnConfirm -= OnConfirmButtonPressed;
					combatController.inputListener.OnDirectionalInput -= OnDirectionalInput;
					combatController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
					combatController.combatRetreatPanel.CloseButton.OnSelected -= CloseButton_OnSelected;
					combatController.combatRetreatPanel.SetVisible(false);
					yield break;
				}

				private void OnConfirmButtonPressed() { combatController.combatRetreatPanel.ButtonGroup.SelectHighlightedButton(); }
				private void OnDirectionalInput(Vector2 input) { combatController.combatRetreatPanel.ButtonGroup.NavigateTowards(input); }
			}
		}
	}
}
