/*
 * Serializable description of a unit combat action: which powers it may use, how it picks targets,
 * and conditional follow-up actions and effects for low health, armor or shields, energy, allies,
 * interruption, stagger and similar cases. String fields naming enum values are parsed once after
 * deserialization into typed fields, and the power ID array gets a set copy for lookups.
 */
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.Data {
    [System.Serializable]
    public class UnitCombatActionData : GameElementData, ISerializationCallbackReceiver {
        public enum EnergyCondition {
            LessThan,
            LessThanEqualTo,
            EqualTo,
            GreaterThanEqualTo,
            GreaterThan,
        }

        public enum TargetPriority {
            None,
            Effect,
            Tags,
            LowestShield,
            HighestShield,
            LowestArmor,
            HighestArmor,
            LowestHealth,
            HighestHealth,
        }

        public string[] powerIDs;

        public string[] powerTags;
        public string[] ignorePowerTags;

        public string targetPriority;
        public string[] targetPriorityData;

        public string effectForAction;

        public string triggerEvent;

        public string adversaryChatter;
        
        public string powerExecutionChatter;

        public string[] onDeathPower;

        public string[] nextAction;

        public string[] ifAloneAction;
        public string[] ifAloneEffects;

        public string[] ifInterruptedAction;
        public string[] ifInterruptedEffect;

        public string ifTimeDamageReceivedEffect;

        public string[] ifUnusableAction;

        public string[] ifLowHealthAction;
        public float ifLowHealthPercent;
        public string[] ifLowHealthEffects;
        public bool ifLowHealthCancelPower;
        public string[] ifLowHealthReplacePower;

        public string[] ifLowArmorAction;
        public float ifLowArmorPercent;
        public string[] ifLowArmorEffects;

        public string[] ifLowShieldsAction;
        public float ifLowShieldsPercent;
        public string[] ifLowShieldsEffects;

        public string[] ifAllyLowHealthAction;
        public float ifAllyLowHealthPercent;
        public string[] ifAllyLowHealthEffects;

        public string[] ifAllyLowArmorAction;
        public float ifAllyLowArmorPercent;
        public string[] ifAllyLowArmorEffects;

        public string[] ifAllyLowShieldsAction;
        public float ifAllyLowShieldsPercent;
        public string[] ifAllyLowShieldsEffects;

        public string[] ifEnergyAction;
        public string ifEnergyCondition;
        /// <summary>
        /// Set only in OnAfterDeserialize from ifEnergyCondition; the private setter keeps other
        /// code from changing it.
        /// </summary>
        public EnergyCondition IfEnergyCondition { get; private set; }
        public float ifEnergyPercent;
        public bool ifEnergyCancelPower;
        public string[] ifEnergyReplacePower;

        public string[] ifEffectAction;
        public string[] ifEffectTags;

        public string[] ifStaggeredAction;
        public bool ifStaggeredCancelPower;

        public string ifCaptureHeroAction;

        /// <summary>
        /// Lookup copy of powerIDs for membership tests, rebuilt after each load.
        /// </summary>
        [System.NonSerialized]
        public HashSet<string> powerIDsHash;

        [System.NonSerialized]
        public TargetPriority targetPriorityValue;

        /// <summary>
        /// A null powerIDs gives an empty set rather than a null one, and duplicate IDs collapse
        /// into one entry; None and LessThan are passed as the second argument when the two strings
        /// are parsed.
        /// </summary>
        public void OnAfterDeserialize() {
            this.powerIDsHash = new HashSet<string>(powerIDs ?? new string[0]);
            this.targetPriorityValue = targetPriority.ToEnum(TargetPriority.None);
            this.IfEnergyCondition = ifEnergyCondition.ToEnum(EnergyCondition.LessThan);
        }

        /// <summary>
        /// Nothing to write back: the parsed fields are derived from serialized strings, which stay
        /// as they were.
        /// </summary>
        public void OnBeforeSerialize() {
            
        }
    }
}
