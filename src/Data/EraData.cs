/*
 * Serializable era record with only a name and a description.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EraData : GameElementData
	{
		public string name;
		public string description;
	}
}
