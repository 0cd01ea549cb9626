using System;
using Peltetix.SRRW.Engine.Eras;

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
