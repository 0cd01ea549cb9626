/*
 * Serializable card record of plain card settings, with the tag array copied into a hash set after
 * Unity deserializes it and the target type converted to an enum on request.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class CamaraderieCardData : GameElementData, ISerializationCallbackReceiver
	{
		public string name;
		public string image;
		public string description;
		public string type;
		public bool hidden;
		public string[] tags;
		public string[] usableClassIDs;
		public string targetType;
		public string targetID;
		public int requiredAffection;
		public int cost;
		public bool unplayable;
		public bool returns;
		public bool fades;
		public bool autoplaysAtEnd;
		public float autoplayPriority;
		public float healHealthPercent;
		public float healHealth;
		public float repairArmorPercent;
		public float repairArmor;
		public float gainShieldsPercent;
		public float gainShields;
		public string energyType;
		public float energyDamagePercent;
		public float energyDamageAbsolute;
		public float energyGainPercent;
		public float energyGainAbsolute;
		public string[] addTraits;
		public int gainAffection;
		public string[] spawnCardsOnSource;
		public string[] spawnCardsOnTarget;
		public string[] discardCardsByID;
		public string[] unplayableCardsByTag;
		public string[] restrictTargetByTag;
		public string[] reactions;

		#region Methods

		/// <summary>
		/// Converts on every call instead of caching, passing CardTargetType.Any to ToEnum as the
		/// default.
		/// </summary>
		public CardTargetType GetTargetType()
		{
			return targetType.ToEnum(CardTargetType.Any);
		}

		#endregion

		#region Properties

		public HashSet<string> tagsHash { get; private set; }

		#endregion

		#region ISerializationCallbackReceiver

		/// <summary>
		/// Rebuilds tagsHash from tags, so duplicates collapse: ["x","x","y"] gives two entries.
		/// OnBeforeSerialize writes nothing back because the set only mirrors the array.
		/// </summary>
		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
			tagsHash = new HashSet<string>(tags);
		}

		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
		}

		#endregion
	}
}
