/*
 * Serializable combo record naming a primary and secondary class and power, the combined power and
 * an animation offset.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class ComboData : GameElementData
	{
		public string primaryUnitClassID;
		public string primaryPower;
		public string secondaryUnitClassID;
		public string secondaryPower;
		public string comboPower;
		public float animationOffset;
	}
}
