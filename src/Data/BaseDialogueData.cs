/*
 * Serializable dialogue record whose string fields are turned, after Unity deserializes it, into
 * typed properties: a map context enum, three tag sets and a set of Condition values.
 * OverlapsUnitsWith compares the unit IDs of two records.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class BaseDialogueData : GameElementData, ISerializationCallbackReceiver
	{
		public string mapContext;
		public string[] tags;
		public string[] placementTags;
		public string[] secondPlacementTags;
		public string dialogue;
		public string unitID;
		public string secondUnitID;
		public int priority;
		public string[] conditions;
		public string[] conditionContextIDs;
		public bool startsUnlocked;
		public bool autoplay;
		public bool repeatable;
		public string followUpBaseDialogue;
		public string[] unlockBaseDialogues;

		#region Enumerations

		public enum MapContextType
		{
			RebelBase,
			Canteen
		}

		public enum Condition
		{
			None,
			PreviousGameSuccess,
			PreviousGameFail,
			PreviousGameHeroDied,
			PreviousGameHeroRescued,
			PreviousGameHeroCaptured,
			PreviousGameHeroUnlocked,
			PreviousGameDefeatedByAdversary,
			LoadGameCrashed
		}

		#endregion

		#region Properties

		public MapContextType MapContext { get; private set; }
		public HashSet<string> Tags { get; private set; }
		public HashSet<string> PlacementTags { get; private set; }
		public HashSet<string> SecondPlacementTags { get; private set; }
		public HashSet<Condition> Conditions { get; private set; }

		#endregion

		#region Methods

		/// <summary>
		/// True when either of this record's unit IDs equals either unit ID of other; e.g. this (A,
		/// none) and other (B, A) overlap through other.secondUnitID. The empty check stops two
		/// records that both lack a second unit from matching on it.
		/// </summary>
		public bool OverlapsUnitsWith(BaseDialogueData other)
		{
			if (unitID == other.unitID || unitID == other.secondUnitID)
				return true;
			if (!string.IsNullOrEmpty(secondUnitID) && (secondUnitID == other.unitID || secondUnitID == other.secondUnitID))
				return true;
			return false;
		}

		#endregion

		#region Interface Methods

		/// <summary>
		/// Context and conditions go through ToEnum with RebelBase and None passed as defaults; the
		/// condition set collapses duplicates, so two identical condition strings give one entry.
		/// </summary>
		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
			MapContext = mapContext.ToEnum(MapContextType.RebelBase);
			Tags = new HashSet<string>(tags);
			PlacementTags = new HashSet<string>(placementTags);
			SecondPlacementTags = new HashSet<string>(secondPlacementTags);
			Conditions = new HashSet<Condition>();
			foreach (var conditionString in conditions)
				Conditions.Add(conditionString.ToEnum(Condition.None));
		}

		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
		}

		#endregion
	}
}
