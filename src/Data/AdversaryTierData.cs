/*
 * Serializable tier record whose difficulty list is turned into a lookup set and a restriction
 * flag once Unity finishes deserializing it.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class AdversaryTierData : GameElementData, ISerializationCallbackReceiver
	{
		public int tier;
		public string[] validDifficulties;
		public string[] enemySquadIDs;

		#region Properties

		public bool HasDifficultyRestrictions { get; private set; }
		public HashSet<string> ValidDifficulties { get; private set; }

		#endregion

		#region ISerializationCallbackReceiver

		/// <summary>
		/// An empty validDifficulties gives false and an empty set, while ["x","x"] gives true and
		/// a one-entry set, since the set collapses duplicates.
		/// </summary>
		public void OnAfterDeserialize()
		{
			HasDifficultyRestrictions = validDifficulties.Length > 0;
			ValidDifficulties = new HashSet<string>(validDifficulties);
		}

		public void OnBeforeSerialize()
		{
		}

		#endregion
	}
}
