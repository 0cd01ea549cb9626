/*
 * Serializable adversary template record: sound and font strings plus badge arrays and a generated
 * badge count.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class AdversaryTemplateData : GameElementData
	{
		public string sound;
		public string font;
		public string[] badges;
		public string[] generatedBadges;
		public int generatedBadgeCount;
	}
}
