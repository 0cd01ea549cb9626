/*
 * Serializable record of an effect string, an amount range and viable unit classes.
 */
using System;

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
