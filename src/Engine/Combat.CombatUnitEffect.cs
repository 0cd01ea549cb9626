/*
 * Tracks one effect placed on a combat unit: who applied it, when it expires, how many cancellable
 * hits it has taken, its remaining blockade armor and the effects tethered to it. Once connected
 * to a Combat, at construction or after Load, it follows the combat's events. Re-applying the
 * effect refreshes its expiry, armor damage drains its armor, and cancellation or expiry detaches
 * its applied, cancelled and expired handlers. Save and Load move the same fields, and Load
 * reconnects because subscriptions are not saved.
 */
using Peltetix.SRRW.Data;
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
	public partial class Combat : GameElement
	{
		public partial class CombatUnitEffect : GameElement
		{
			// Copy instead of using parent
			Combat combat;
			CombatUnit unit;
			UnitEffect effect;
			CombatUnit sourceUnit;

			// Effect Expiry
			bool hasExpiry;
			CombatTime expiresOn;

			// Cancelling
			int cancellableHits;

			// Blockade armor
			float currentArmor;

			/// <summary>
			/// Filled through AddTetheredEffect, saved and loaded with this effect, and exposed
			/// read-only.
			/// </summary>
			GameElementCollection<CombatUnitEffect> tetheredEffects;

			public CombatUnitEffect(Combat combat, CombatUnit unit, UnitEffect effect, CombatUnit sourceUnit, bool connectToCombat = true) : base(combat, effect.ID)
			{
				this.combat = combat;
				this.unit = unit;
				this.effect = effect;
				this.sourceUnit = sourceUnit;
				if (effect.Effect.EffectData.armorGainAbsolute > 0)
				{
					// Example: armor gain 15 with armor max 20 and current armor 12 gives 8 points
					// of blockade armor; with no room left the value is 0.
					var armorGainRange = (unit.Unit.ArmorMax - unit.CalculateCurrentArmorValue()).ClampMin(0);
					this.currentArmor = effect.Effect.EffectData.armorGainAbsolute.ClampMax(armorGainRange);
				}
				tetheredEffects = new GameElementCollection<CombatUnitEffect>();

				// Estimated states pass false, so those instances get no expiry and receive no
				// events.
				if (connectToCombat)
				{
					SetExpiry(effect.Effect.CombatDuration);
					ConnectToCombat(combat);
				}
			}

			public CombatUnitEffect(IGameContext context) : base(context) { }

			public override void Load(SRRWGameSave.GameElementSave save)
			{
				base.Load(save);
				var combatUnitEffect = save as SRRWGameSave.CombatSave.CombatUnitEffectSave;
				combat = combatUnitEffect.LoadCombat();
				unit = combatUnitEffect.LoadUnit();
				effect = combatUnitEffect.LoadEffect();
				sourceUnit = combatUnitEffect.LoadSourceUnit();
				hasExpiry = combatUnitEffect.LoadHasExpiry();
				expiresOn = combatUnitEffect.LoadExpiresOn();
				cancellableHits = combatUnitEffect.LoadCancellableHits();
				currentArmor = combatUnitEffect.LoadCurrentArmor();
				tetheredEffects = combatUnitEffect.LoadTetheredEffects();

				ConnectToCombat(combat);
			}

			public override void Save(SRRWGameSave.GameElementSave save)
			{
				base.Save(save);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveCombat(combat);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveUnit(unit);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveEffect(effect);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveSourceUnit(sourceUnit);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveHasExpiry(hasExpiry);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveExpiresOn(expiresOn);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveCancellableHits(cancellableHits);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveCurrentArmor(currentArmor);
				(save as SRRWGameSave.CombatSave.CombatUnitEffectSave).SaveTetheredEffects(tetheredEffects);
			}

			public CombatUnit Unit { get { return unit; } }
			public UnitEffect Effect { get { return effect; } }
			public CombatUnit SourceUnit { get { return sourceUnit; } }
			public bool HasExpiry { get { return hasExpiry; } }
			public CombatTime ExpiresOn { get { return expiresOn; } }
			public int CancellableHits { get { return cancellableHits; } }
			public GameElementCollection<CombatUnitEffect>.ReadOnlyCollection TetheredEffects { get { return tetheredEffects.ReadOnly; } }
			public CombatTime TimeUntilExpiry
			{
				get
				{
					if (Game.ActiveCombat == null)
					{
						// With no active combat there is no clock to measure against, so the
						// result is zero.
						return CombatTime.Zero;
					}
					return ExpiresOn - Game.ActiveCombat.Time;
				}
			}
			public float CurrentArmor { get { return currentArmor; } }

			public void AddTetheredEffect(CombatUnitEffect tetheredEffect)
			{
				this.tetheredEffects.Add(tetheredEffect);
			}

			void ConnectToCombat(Combat combat)
			{
				combat.OnDamageApplied += OnDamageApplied;
				combat.OnEffectApplied += OnEffectApplied;
				combat.OnEffectArmorDamageApplied += OnEffectArmorDamageApplied;
				combat.OnEffectCancelled += OnEffectCancelled;
				combat.OnEffectExpired += OnEffectExpired;
			}

			void OnDamageApplied(CombatUnit unit, DamageDetails details)
			{
				if (this.unit == unit && details.cancellableHit && this.effect.Effect.EffectData.cancelledAfterNumAttacks > 0)
				{
					this.cancellableHits++;
				}
			}

			void OnEffectApplied(CombatUnit unit, Effect effect, CombatUnit sourceUnit, CombatPowerExecution powerExecution)
			{
				// Stackable effects keep their own timers; a non-stackable effect that is applied
				// again restarts its expiry and takes the new source.
				if (this.unit == unit && this.effect.Effect == effect && !effect.EffectData.isStackable)
				{
					combat.schedule.UnscheduleEffectExpiry(this);
					SetExpiry(effect.CombatDuration);
					this.sourceUnit = sourceUnit;
				}
			}

			void OnEffectArmorDamageApplied(CombatUnit unit, Effect effect, CombatUnit sourceUnit, float armorDamage)
			{
				if (this.unit == unit && this.effect.Effect == effect)
				{
					if (effect.EffectData.isStackable)
					{
						// For stackable effects, only the first matching instance in the unit's
						// list absorbs armor damage; the others return without change.
						for (int i = 0, iC = unit.Effects.Count; i < iC; i++)
						{
							if (unit.Effects[i].Effect.Effect == effect)
							{
								if (this != unit.Effects[i])
								{
									return;
								}
								this.currentArmor -= armorDamage;
								return;
							}
						}
					}
					else
					{
						this.currentArmor -= armorDamage;
					}
				}
			}

			void OnEffectCancelled(CombatUnit unit, Effect effect, int cancelLimit)
			{
				if (this.unit == unit && this.effect.Effect == effect)
				{
					CleanUp();
				}
			}

			void OnEffectExpired(CombatUnit unit, CombatUnitEffect effect)
			{
				if (this == effect)
				{
					CleanUp();
				}
			}

			void CleanUp()
			{
				combat.OnEffectApplied -= OnEffectApplied;
				combat.OnEffectCancelled -= OnEffectCancelled;
				combat.OnEffectExpired -= OnEffectExpired;
			}
		}
	}
}
