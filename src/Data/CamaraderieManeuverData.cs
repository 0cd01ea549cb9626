/*
 * Serializable maneuver record of conditions, power categories, tags and targets for one enemy
 * power and two player powers, plus a chatter string.
 */
using System;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class CamaraderieManeuverData : GameElementData
	{
		public bool beginsRevealed;
		public string[] startingConditions;
		public string[] endingConditions;
		public string[] uiTagsStartingConditions;
		public string[] uiTagsEndingConditions;
		public string enemyPowerCategory;
		public string[] enemyUnitTags;
		public string[] enemyPowerTags;
		public string playerPower1Category;
		public string[] playerPower1Tags;
		public string playerPower1Target;
		public string playerPower2Category;
		public string[] playerPower2Tags;
		public string playerPower2Target;
		public bool playerPowersInSequence;
		public string adversaryChatter;

		#region Methods

		/// <summary>
		/// Converts playerPower1Target on each call with ManeuverTargetType.Any as the ToEnum
		/// default; GetPlayerPower2TargetType does the same for the second power.
		/// </summary>
		public ManeuverTargetType GetPlayerPower1TargetType()
		{
			return playerPower1Target.ToEnum(ManeuverTargetType.Any);
		}

		public ManeuverTargetType GetPlayerPower2TargetType()
		{
			return playerPower2Target.ToEnum(ManeuverTargetType.Any);
		}

		#endregion
	}
}
