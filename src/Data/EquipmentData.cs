/*
 * Serializable equipment record of unlock, reward, slot and trait settings, with the tags array
 * copied into a hash set after Unity deserializes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EquipmentData : GameElementData, ISerializationCallbackReceiver
	{
		public string name;
		public string description;
		public string sprite;
		public int requiredLevel;
		public string[] requiredEras;
		public bool startsUnlocked;
		public string[] tags;
		public int rewardGenerationWeight;
		public string quality;
		public string requiredEquipmentSlot;
		public string[] requiredUnitTags;
		public int resourceValue;
		public string[] traits;
		public string[] randomTraitsByTagGroups;
		public bool exhaustedAtMissionEnd;

		#region Properties

		public HashSet<string> tagsHash { get; private set; }

		#endregion

		#region ISerializationCallbackReceiver

		/// <summary>
		/// Builds tagsHash from tags, collapsing duplicates: ["a","b","a"] gives two entries;
		/// OnBeforeSerialize has nothing to write back.
		/// </summary>
		public void OnAfterDeserialize()
		{
			tagsHash = new HashSet<string>(tags);
		}

		public void OnBeforeSerialize()
		{
		}

		#endregion
	}
}
