/*
 * Holds one adversary rank's settings as a serializable extension of GameElementData made only of
 * public fields: strings, string arrays, integers and flags. It does not implement
 * ISerializationCallbackReceiver, so unlike the tier and trait records nothing is converted after
 * loading, and readers get the string arrays as arrays rather than as sets.
 */
using System;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class AdversaryRankData : GameElementData
	{
		public string name;
		public string icon;
		public int hierarchyStage;
		public int initialTier;
		public bool offscreen;
		public bool beginsRevealed;
		public string[] subordinateRanks;
		public bool preventPromotion;
		public int hierarchyValue;
		public string[] candidateAdversaries;
		public string[] replacementAdversaries;
		public string[] deleteTargetRanks;
		public string[] viableUpjumpRanks;
		public string[] badges;
		public string[] generatedBadges;
		public int generatedBadgeCount;
		public bool hidePersonalityBadges;
		public bool muteAllChatter;
		public string revealChatter;
		public string promotionChatter;
		public string[] deathChatter;
		public string[] combatResourceRewards;
		public string[] combatResourceRewardsDist;
		public bool isChampion;
		public bool isWarMachine1;
		public bool isWarMachine2;
		public bool isWarMachine3;
		public bool isCommodore;
	}
}
