/*
 * Serializable equipment slot record: a name and a sprite string.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EquipmentSlotData : GameElementData
	{
		public string name;
		public string sprite;
	}
}
