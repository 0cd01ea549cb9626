/*
 * Serializable unlock record pairing two unit class strings with a required affection value and,
 * for each side, arrays of traits, plus combo, unit and unlock arrays.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class CamaraderieUnlockData : GameElementData
	{
		public string unitClass1;
		public string unitClass2;
		public int requiredAffection;
		public string[] unitClass1RemoveTraits;
		public string[] unitClass2RemoveTraits;
		public string[] unitClass1UnlockedTraits;
		public string[] unitClass2UnlockedTraits;
		public string[] unlockableCombos;
		public string[] unlockedUnits;
		public string[] unlockedMetaPurchasedUnlocks;
		public string triggerDialogue;
	}
}
