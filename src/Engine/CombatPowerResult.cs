/*
 * Records the outcome of one power application on one target, and the type field says which kind
 * of outcome it is. The static factories fill the fields that matter for that kind and leave every
 * other field at its default, so consumers should read fields according to type. Because this is a
 * struct, copies share any list or dictionary they reference.
 */
using System.Collections.Generic;

namespace Peltetix.SRRW.Engine {
    public partial class Combat : GameElement {
        public partial struct CombatPowerResult {
            public CombatPowerExecution powerExecution;
            public CombatUnit target;
            /// <summary>
            /// Tells which of the many fields below carry meaning for this result.
            /// </summary>
            public Type type;

            public float damage;
            public Dictionary<string, float> elementalDamage;
            public float baseArmorDamage;
            public float totalArmorDamage;
            public float totalDamageThroughArmor;
            public float shieldDamage;
            public float totalDamageThroughShield;
            public float interruptDamage;
            public float timeDamage;
            public float timeBoost;
            public bool firstStrike;
            public bool criticalHit;
            public float criticalDamage;
            /// <summary>
            /// For Damage results the caller passes killed in; ReflectDamage computes it itself.
            /// </summary>
            public bool killed;
            public bool shieldsDowned;
            public bool armorBroken;
            public bool interrupted;

            public Effect effect;
            public CombatUnitEffect combatEffect;
            public float armorAmount;
            public float shieldAmount;
            public float healAmount;
            public float energyDamage;
            public float energyGain;
            public Power power;
            public Position position;

            /// <summary>
            /// Nested result lists hold further outcomes attached to this one: multi-attack hits,
            /// return fire results and overwatch results.
            /// </summary>
            public List<CombatPowerResult> multiAttackResults;

            public string summonUnitID;
            public bool guarded;
            public CombatUnit guardian;
            public bool cancellableHit;
            public bool isRandom;
            /// <summary>
            /// Fraction of the measured unit's maximum health, e.g. 0.25. Under float division a
            /// zero denominator gives Infinity or NaN rather than an exception.
            /// </summary>
            public float damagePercent;
            /// <summary>
            /// Fraction of the measured unit's TotalInterruptThreshold, computed the same way as
            /// damagePercent.
            /// </summary>
            public float interruptDamagePercent;

            public CombatUnit reflectSource;
            public CombatPowerExecution returnFirePowerExecution;
            public List<CombatPowerResult> returnFireResults;
            public CombatPowerExecution overwatchPowerExecution;
            public List<CombatPowerResult> overwatchResults;
            /// <summary>
            /// The factories store a fresh copy of the caller's vulnerability list, or null, so
            /// later changes to that list do not alter the result. elementalDamage, by contrast,
            /// keeps the caller's dictionary itself.
            /// </summary>
            public List<Vulnerability> exploitedVulnerabilities;

            public TransferType transferType;
            public float transferAmount;

            public bool killedSelf;
            public int staggerChange;
            public int squadFocusGained;
            public bool brokeTimeDamageThreshold;

            /// <summary>
            /// Builds a Type.Damage result. When guarded is true, both percentages are measured
            /// against the guardian instead of the target; e.g. 30 damage with a guardian of 120
            /// maximum health gives damagePercent 0.25.
            /// </summary>
            public static CombatPowerResult Damage(CombatPowerExecution powerExecution, CombatUnit target, float damage, float criticalDamage, Dictionary<string, float> elementalDamage, float baseArmorDamage, float totalArmorDamage,
                float totalDamageThroughArmor, float shieldDamage, float totalDamageThroughShield, bool shieldsDowned, bool armorBroken, float interruptDamage, float timeDamage, bool firstStrike, bool criticalHit, bool interrupted,
                bool killed, bool guarded, CombatUnit guardian, bool cancellableHit, bool isRandom, List<Vulnerability> exploitedVulnerabilities, bool brokeTimeDamageThreshold) {
                return new CombatPowerResult() {
                    powerExecution = powerExecution,
                    target = target,
                    type = Type.Damage,
                    damage = damage,
                    criticalDamage = criticalDamage,
                    elementalDamage = elementalDamage,
                    baseArmorDamage = baseArmorDamage,
                    totalArmorDamage = totalArmorDamage,
                    totalDamageThroughArmor = totalDamageThroughArmor,
                    shieldDamage = shieldDamage,
                    totalDamageThroughShield = totalDamageThroughShield,
                    shieldsDowned = shieldsDowned,
                    armorBroken = armorBroken,
                    interruptDamage = interruptDamage,
                    timeDamage = timeDamage,
                    firstStrike = firstStrike,
                    criticalHit = criticalHit,
                    interrupted = interrupted,
                    killed = killed,
                    guarded = guarded,
                    guardian = guardian,
                    cancellableHit = cancellableHit,
                    isRandom = isRandom,
                    damagePercent = damage / (guarded ? guardian : target).Unit.MaximumHealth,
                    interruptDamagePercent = interruptDamage / (guarded ? guardian : target).TotalInterruptThreshold,
                    exploitedVulnerabilities = exploitedVulnerabilities == null ? null : new List<Vulnerability>(exploitedVulnerabilities),
                    brokeTimeDamageThreshold = brokeTimeDamageThreshold,
                };
            }

            /// <summary>
            /// Builds a Type.ReflectDamage result aimed back at the power's own unit, with
            /// reflectSource naming the unit that reflected it. killed is true when current health
            /// does not exceed the damage, e.g. 40 health and 40 damage counts as killed. The
            /// critical, interrupt and guard fields stay at their defaults.
            /// </summary>
            public static CombatPowerResult ReflectDamage(CombatPowerExecution powerExecution, CombatUnit reflectSource, float damage, Dictionary<string, float> elementalDamage, float baseArmorDamage, float totalArmorDamage, float totalDamageThroughArmor,
                float shieldDamage, float totalDamageThroughShield, bool shieldsDowned, bool armorBroken, List<Vulnerability> exploitedVulnerabilities) {
                return new CombatPowerResult() {
                    powerExecution = powerExecution,
                    reflectSource = reflectSource,
                    target = powerExecution.power.Unit,
                    type = Type.ReflectDamage,
                    damage = damage,
                    elementalDamage = elementalDamage,
                    baseArmorDamage = baseArmorDamage,
                    totalArmorDamage = totalArmorDamage,
                    totalDamageThroughArmor = totalDamageThroughArmor,
                    shieldDamage = shieldDamage,
                    totalDamageThroughShield = totalDamageThroughShield,
                    shieldsDowned = shieldsDowned,
                    armorBroken = armorBroken,
                    killed = powerExecution.power.Unit.Unit.CurrentHealth <= damage,
                    damagePercent = damage / powerExecution.power.Unit.Unit.MaximumHealth,
                    exploitedVulnerabilities = exploitedVulnerabilities == null ? null : new List<Vulnerability>(exploitedVulnerabilities),
                };
            }
        }
    }
}
