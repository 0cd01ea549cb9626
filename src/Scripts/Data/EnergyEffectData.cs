using System;
using Peltetix.SRRW.Engine.Eras;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EnergyEffectData : GameElementData
	{
		public string effect;
		public float minimumAmount;
		public float maximumAmount;
		public string[] viableUnitClasses;
	}
}
