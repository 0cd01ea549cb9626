/*
 * Serializable equipment quality record: a name, a colour string and an icon.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EquipmentQualityData : GameElementData
	{
		public string name;
		public string color;
		public string icon;
	}
}
