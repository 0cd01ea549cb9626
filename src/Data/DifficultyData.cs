/*
 * Serializable difficulty record whose name and description strings are looked up through the game
 * context for display, and whose bonus modifier strings become a ResourceCollection.Modifier after
 * Unity deserializes it.
 */
using System;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class DifficultyData : GameElementData, ISerializationCallbackReceiver
	{
		public string name;
		public string description;
		public bool startsUnlocked;
		public string successAchievementID;
		public string[] unlocksDifficultiesOnGameSuccess;
		public string[] initialTraitsOnEnemyUnits;
		public string[] playerSquadTraits;
		public string[] startingResources;
		public string[] bonusResourceModifier;
		public float scoreModifier;

		#region Properties

		public ResourceCollection.Modifier BonusResourceModifier { get; private set; }

		#endregion

		#region Methods

		/// <summary>
		/// Returns an empty string when no context is given; otherwise name is passed to
		/// GetUIString as a lookup key, and GetLocalizedDescription does the same with description.
		/// </summary>
		public string GetLocalizedName(IGameContext context)
		{
			if (context == null)
				return string.Empty;
			return context.Game.GetUIString(name);
		}

		public string GetLocalizedDescription(IGameContext context)
		{
			if (context == null)
				return string.Empty;
			return context.Game.GetUIString(description);
		}

		#endregion

		#region Interface Methods

		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
			BonusResourceModifier = new ResourceCollection.Modifier(bonusResourceModifier);
		}

		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
		}

		#endregion
	}
}
