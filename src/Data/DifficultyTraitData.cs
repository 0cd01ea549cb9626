/*
 * Serializable record of difficulty, unit and trait arrays, a random trait count and a flag.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class DifficultyTraitData : GameElementData
	{
		public string[] difficulties;
		public string[] units;
		public string[] traits;
		public string[] randomTraits;
		public int randomTraitCount;
		public bool adversaryOnly;
	}
}
