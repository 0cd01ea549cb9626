/*
 * Serializable elemental type record: name, description, icon, effect animation and two colour
 * strings.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class ElementalTypeData : GameElementData
	{
		public string name;
		public string description;
		public string icon;
		public string effectAnimation;
		public string color1;
		public string color2;
	}
}
