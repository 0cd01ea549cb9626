/*
 * Serializable record holding only an array of tiered squad ID strings.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EnemySquadTierData : GameElementData
	{
		public string[] tieredSquadIDs;
	}
}
