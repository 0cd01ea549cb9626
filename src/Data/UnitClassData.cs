/*
 * Serializable settings record for a unit class: text keys, defensive and offensive stats, energy
 * rules, power lists, equipment slots, summon positions and stagger values, mostly as strings and
 * string arrays. Its methods pass the stored strings to context.Game.GetUnitString to get
 * localized text. After deserialization it parses the summonPositions strings into Position
 * values.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;

namespace Peltetix.SRRW.Data {
    [System.Serializable]
    public class UnitClassData : GameElementData, ISerializationCallbackReceiver {
        public string name;
        public string description;
        public string sprite;
        public string defaultFirstName;
        public string defaultLastName;
        public string unitSize;
        public string[] tags;

        public string[] camaraderieThankYouDialogues;

        public float health;
        public float armor;
        public float armorMax;
        public float shield;
        public float shieldCap;

        public float defense;
        public float healthDefense;
        public float armorDefense;
        public float shieldDefense;
        public float interruptDefense;
        public float criticalDefense;

        public float damage;
        public float speed;
        public float initiative;

        public string[] elementalResistances;
        public string[] effectImmunities;
        public string[] effectImmunitiesByTag;

        public string[] startingEffects;
        public string[] startingScaledEffects;

        public string energyType;
        public float energyStartAmount;
        public float energyMaximumAmount;
        public bool energyCombatReset;
        public float energyCombatResetPercent;
        public bool energyMissionReset;
        public float energyMissionResetPercent;
        public int powersPerTurn;
        public string[] powers;
        public string[] autoStartPowers;
        public string[] autoEndPowers;
        public string[] autoDeathPowers;

        public string[] equipmentSlots;

        public string[] summonPositions;
        /// <summary>
        /// Filled only by OnAfterDeserialize and NonSerialized, so it is rebuilt on every load and
        /// never written back.
        /// </summary>
        [System.NonSerialized]
        public List<Position> summonPositionsList;

        public string[] defaultCombatAction;

        public int stagger;
        public int staggerMax;
        public string[] ifStaggeredEffects;

        /// <summary>
        /// The stored value is used as the lookup for GetUnitString, the same pattern as the
        /// description and default name methods.
        /// </summary>
        public string GetLocalizedName(IGameContext context) {
            return context.Game.GetUnitString(name);
        }

        public string GetLocalizedDescription(IGameContext context) {
            return context.Game.GetUnitString(description);
        }

        /// <summary>
        /// Random.Range with int bounds excludes the upper bound, so the index runs from 0 to
        /// Length minus 1; with three dialogues it is 0, 1 or 2. A null context or an empty array
        /// gives the empty string.
        /// </summary>
        public string GetRandomLocalizedCamaraderieThankYouDialogue(IGameContext context) {
            if(context != null && (camaraderieThankYouDialogues.Length > 0)) {
                var key = camaraderieThankYouDialogues[UnityEngine.Random.Range(0, camaraderieThankYouDialogues.Length)];
                return context.Game.GetUnitString(key);
            }
            return string.Empty;
        }

        /// <summary>
        /// Entries that ToEnum rejects are dropped, so the list can be shorter than summonPositions
        /// while keeping the order of those that parse.
        /// </summary>
        public void OnAfterDeserialize() {
            this.summonPositionsList = new List<Position>();
            var enumCount = summonPositions.Length;
            for(int i = 0; i < enumCount; ++i) {
                Position position;
                if(summonPositions[i].ToEnum<Position>(out position))
                    summonPositionsList.Add(position);
            }
        }

        public void OnBeforeSerialize() {
            
        }

		public string GetLocalizedDefaultFirstName(IGameContext context) {
			return context.Game.GetUnitString(defaultFirstName);
		}

		public string GetLocalizedDefaultLastName(IGameContext context) {
			return context.Game.GetUnitString(defaultLastName);
		}
    }
}
