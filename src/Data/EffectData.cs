/*
 * Serializable effect record made mostly of plain settings: flags, durations, per-round and
 * transfer amounts, modifier strings and power names. Its only derived state is tagsHash, a set
 * copy of the tags array rebuilt each time Unity deserializes the record; both callback methods
 * are public here, unlike the explicit ones on several sibling records.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EffectData : GameElementData, ISerializationCallbackReceiver
	{
		public string name;
		public string description;
		public string animationCategory;
		public bool hidden;
		public bool hideUIAnnouncement;
		public bool hideUIExpiry;
		public bool hidePowerScenario;
        public string effectAnimation;
		public string category;
		public string[] tags;
		public string[] requiredUnitTags;
		public bool isStackable;
		public string unstackableGroup;
		public float unstackablePriority;
		public int duration;
		public string deactivatesPowerOnExpiry;
		public int cancelledAfterNumAttacks;
		public bool cancelledOnInterrupt;
		public bool ignoreArmor;
		public bool ignoreShield;
		public float armorGainAbsolute;
		public float armorWeakenAbsolute;
		public float reflectDamage;
		public float reflectDamageReduction;
		public float damagePerRound;
		public float healPerRound;
		public float armorGainPerRound;
		public float armorDamagePerRound;
		public float shieldGainPerRound;
		public float shieldDamagePerRound;
		public string[] elementalDamagePerRound;
		public float energyDamagePercentPerRound;
		public float energyDamageAbsolutePerRound;
		public float energyGainPercentPerRound;
		public float energyGainAbsolutePerRound;
		public int squadFocusPerRound;
		public int squadFocusOnHit;
		public string[] activatePowersOnExpiry;
		public string energyType;
		public float energyDamageTransfer;
        public string[] energyElementalDamageTransfer;
		public float energyDamageAbsorption;
        public string[] energyElementalDamageAbsorption;
		public float energyDamageConversionRatio;
		public bool guarded;
		public string returnFirePower;
		public string returnFireSource;
		public string overwatchPower;
		public bool immuneToCriticalHit;
		public bool preventsRecovery;
		public bool immuneToForceInterrupt;
		public bool isUntargetable;
		public bool immuneToRedirectTarget;
		public string[] unitModifiers;
		public string[] powerModifiers;
		public float transferHealthPercent;
		public float transferShieldPercent;
		public float transferArmorPercent;
		public float transferEnergyPercent;
		public float transferHealthAbsolute;
		public float transferShieldAbsolute;
		public float transferArmorAbsolute;
		public float transferEnergyAbsolute;
		public int staggerChangePerRound;
		public bool immuneToStaggerChange;

		/// <summary>
		/// Unity's serializer does not store HashSet fields, so this value comes only from
		/// OnAfterDeserialize; as a public field, outside code can also replace it.
		/// </summary>
		public HashSet<string> tagsHash;

		#region Interface Methods

		/// <summary>
		/// An absent tags array is treated as empty, so tagsHash is never null after loading;
		/// duplicates collapse, e.g. ["a","a"] gives one entry.
		/// </summary>
		public void OnAfterDeserialize()
		{
			tagsHash = new HashSet<string>(tags ?? new string[0]);
		}

		public void OnBeforeSerialize()
		{
		}

		#endregion
	}
}
