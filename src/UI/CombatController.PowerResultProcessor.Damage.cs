/*
 * Turns one resolved hit into on-screen feedback for the unit that took it. ProcessDamage
 * redirects to the guardian when the hit was guarded, then plays hit or guard animations and
 * refreshes that unit's HUD bars. It shows floating numbers and status labels through the combat
 * text controller, and ends by starting a coroutine that plays the queued texts. GetTeamActors
 * collects the actors on one side of the field by walking a range of Position values. Both methods
 * read shared state from the enclosing processor, combatController and powerExecution.
 */
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
	public partial class CombatController
	{

		private partial class CombatPowerResultProcessor
		{
			private void ProcessDamage(CombatUnit target, float damage, Dictionary<string, float> elementalDamage, float armorDamage, float damageThroughArmor, bool armorBroken, float shieldDamage, float damageThroughShield, bool shieldsDowned, float timeDamage, float energyGain, float energyDamage, bool firstStrike, bool criticalHit, bool interrupted, bool killed, bool guarded, CombatUnit guardian, bool playHitAnimation, PowerTriggerHitType hitType, CombatUnit reflectSource, List<Vulnerability> exploitedVulnerabilities, bool brokeTimeDamageThreshold)
			{
				// When guarded, every later step applies to the guardian instead of the original
				// target, including HUD refreshes, kill handling and text.
				target = ((guarded) ? guardian : target);
				UnitActor unitActor = combatController.GetUnitActor(target);
				// A unit with no actor gets no feedback at all, not even HUD refreshes.
				if (unitActor == null)
				{
					return;
				}
				if (guarded)
				{
					UnitActor guardianActor = combatController.GetUnitActor(target);
					// The guard effect is placed a quarter unit to the side of the guardian's
					// actor and 0.1 below its origin. The offset is negative x for non-player
					// units and positive x for player units.
					Vector3 worldPosition = guardianActor.transform.position + new Vector3((!target.IsPlayerUnit) ? (-0.25f) : 0.25f, -0.1f);
					unitActor.PlayGuardAnimation(worldPosition);
					combatController.combatTextController.ShowGuarded(guardianActor);
				}
				// Dying or dead units skip the hit reaction, and hit types other than Back and
				// Down play no animation here.
				if (target.State != Peltetix.SRRW.Engine.Combat.CombatUnit.UnitState.Dying && target.State != Peltetix.SRRW.Engine.Combat.CombatUnit.UnitState.Dead)
				{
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
				combatController.combatHUDController.RefreshUnitHUDControllersHealth(target);
				combatController.combatHUDController.RefreshUnitHUDControllersArmor(target);
				combatController.combatHUDController.RefreshUnitHUDControllersShields(target);
				combatController.combatHUDController.RefreshUnitHUDControllersInterruptDamage(target);
				combatController.combatTextController.ShowShieldDamage(unitActor, shieldDamage, target.Unit.ShieldCap, doQueue: true);
				combatController.combatDamageVignetteController.ShowShieldDamageVignette(shieldDamage, target.Unit.ShieldCap, target.IsPlayerUnit);
				combatController.combatTextController.ShowArmorDamage(unitActor, armorDamage, target.Unit.ArmorMax, doQueue: true);
				combatController.combatDamageVignetteController.ShowArmorDamageVignette(armorDamage, target.Unit.ArmorMax, target.IsPlayerUnit);
				float totalHealthDamage = damage;
				bool massiveDamage = damage >= 9999f;
				// Damage that got past the shields but not the armor is shown as its own number,
				// passed as the third argument of ShowDamage. For example, 30 through the shields
				// and 20 through the armor shows 10.
				if (damageThroughShield - damageThroughArmor > 0f)
				{
					float bleedThroughDamage = damageThroughShield - damageThroughArmor;
					combatController.combatTextController.ShowDamage(unitActor, 0f, 0f, bleedThroughDamage, criticalHit, doQueue: true);
				}
				// Damage of 9999 or more shows no health number, and when such a hit kills, the
				// unit is removed immediately further down.
				if (damage > 0f && !massiveDamage)
				{
					combatController.combatTextController.ShowDamage(unitActor, damage, target.Unit.MaximumHealth, 0f, criticalHit, doQueue: true);
				}
				// Gain and loss are shown as one net value, so equal and opposite amounts show
				// nothing.
				if (energyGain + energyDamage != 0f)
				{
					combatController.combatTextController.ShowEnergyDamage(unitActor, energyGain + energyDamage, target.Unit.MaximumEnergy, target.Unit.EnergyType, doQueue: true);
				}
				if (elementalDamage != null)
				{
					foreach (KeyValuePair<string, float> elemental in elementalDamage)
					{
						combatController.combatTextController.ShowElementalDamage(unitActor, elemental.Key, elemental.Value, target.Unit.MaximumHealth);
						// Elemental amounts are added only to the vignette total. For example, 40
						// base and 10 elemental gives a vignette for 50, while the base number
						// stays 40.
						totalHealthDamage += elemental.Value;
					}
				}
				if (totalHealthDamage > 0f)
				{
					combatController.combatDamageVignetteController.ShowHealthDamageVignette(totalHealthDamage, target.Unit.MaximumHealth, target.IsPlayerUnit);
				}
				if (firstStrike)
				{
					combatController.combatTextController.ShowFirstStrike(unitActor);
				}
				if (criticalHit)
				{
					combatController.combatTextController.ShowCriticalHit(unitActor);
				}
				if (interrupted)
				{
					combatController.combatTextController.ShowInterruption(unitActor, target);
					combatController.combatTimelineController.PlayInterruptedPortraitAnimation(target);
				}
				if (shieldsDowned)
				{
					combatController.combatTextController.ShowShieldsDown(unitActor, target);
				}
				if (armorBroken)
				{
					combatController.combatTextController.ShowArmorBreak(unitActor, target);
				}
				if (brokeTimeDamageThreshold)
				{
					combatController.combatTextController.ShowBreak(unitActor, target);
					combatController.combatHUDController.PlayNewSquadPointsAcquiredAnimation(combatController.Game.Rules.squadFocusGainedOnTimeDamageThreshold);
				}
				// No delay text is shown when the same hit also interrupted. The
				// IsProcessingRescheduledPowersQueue check keeps a second reschedule coroutine
				// from starting when several hits land close together.
				if (timeDamage > 0f && !interrupted)
				{
					combatController.combatTextController.ShowDelayed(unitActor, target);
					if (!combatController.combatTimelineController.IsProcessingRescheduledPowersQueue)
					{
						combatController.StartCoroutine(combatController.combatTimelineController.ProcessRescheduledPowersQueue());
					}
				}
				if (reflectSource != null)
				{
					UnitActor targetActor = combatController.GetUnitActor(reflectSource);
					combatController.combatTextController.ShowReflected(targetActor);
				}
				if (killed && massiveDamage)
				{
					combatController.RemoveUnit(target, immediate: true);
				}
				if (killed)
				{
					combatController.combatTimelineController.PlayAllKilledPortraitAnimations();
				}
				if (exploitedVulnerabilities != null && exploitedVulnerabilities.Count > 0)
				{
					// Each distinct vulnerability is shown once per hit, even if the list holds it
					// several times. Duplicates are found with Contains, so the type's equality
					// decides what counts as the same.
					List<Vulnerability> shownVulnerabilities = new List<Vulnerability>();
					foreach (Vulnerability vulnerability in exploitedVulnerabilities)
					{
						if (!shownVulnerabilities.Contains(vulnerability))
						{
							shownVulnerabilities.Add(vulnerability);
							combatController.combatTextController.ShowVulnerability(unitActor, vulnerability);
						}
					}
				}
				// Texts queued with doQueue above are played by this coroutine, using a 0.2 value
				// scaled by DEBUG_TRAILER_TIMING_MULTIPLIER.
				combatController.StartCoroutine(combatController.combatTextController.ShowQueuedDamageTexts(0.2f * DEBUG_TRAILER_TIMING_MULTIPLIER));
			}

			/// <summary>
			/// Returns the actors on the player side when team is the player team, and on the enemy
			/// side otherwise. Positions with no actor are skipped, and when includeSelf is false
			/// the unit that owns the executing power is left out.
			/// </summary>
			private List<UnitActor> GetTeamActors(CombatTeam team, bool includeSelf = true)
			{
				List<UnitActor> teamActors = new List<UnitActor>();
				if (team == powerExecution.combat.PlayerTeam)
				{
					// The loop steps through the enum by numeric value from A1 to B3, so it covers
					// every Position whose value lies between them. The Z1 to Y3 loop below works
					// the same way.
					for (Position position = Position.A1; position <= Position.B3; position++)
					{
						UnitActor unitActor = combatController.GetUnitActor(position);
						if (unitActor != null && (includeSelf || unitActor.UnitID != powerExecution.power.Unit.ID))
						{
							teamActors.Add(unitActor);
						}
					}
				}
				else
				{
					for (Position enemyPosition = Position.Z1; enemyPosition <= Position.Y3; enemyPosition++)
					{
						UnitActor enemyActor = combatController.GetUnitActor(enemyPosition);
						if (enemyActor != null && (includeSelf || enemyActor.UnitID != powerExecution.power.Unit.ID))
						{
							teamActors.Add(enemyActor);
						}
					}
				}
				return teamActors;
			}

		}
	}

}
