/*
 * Serializable effect category record: a sprite, a name and a colour string.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EffectCategoryData : GameElementData
	{
		public string sprite;
		public string name;
		public string colour;
	}
}
