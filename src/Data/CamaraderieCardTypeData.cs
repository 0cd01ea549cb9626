/*
 * Serializable card type record: a name, a frame string and a float priority.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class CamaraderieCardTypeData : GameElementData
	{
		public string name;
		public string frame;
		public float priority;
	}
}
