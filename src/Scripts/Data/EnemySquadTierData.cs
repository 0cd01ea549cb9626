using System;
using Peltetix.SRRW.Engine.Eras;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EnemySquadTierData : GameElementData
	{
		public string[] tieredSquadIDs;
	}
}
