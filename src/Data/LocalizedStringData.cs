/*
 * Holds one text entry in eleven language fields and picks the one matching the player's display
 * language code, falling back to EN when that field is null or empty.
 */
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
	public class LocalizedStringData : GameElementData
	{
		public string EN;
		public string FR;
		public string ES;
		public string DE;
		public string PTBR;
		public string PL;
		public string RU;
		public string JA;
		public string ZH;
		public string ZHTW;
		public string KO;

		public string GetLocalizedString() {
			var localized = GetStringForDisplayLanguage();

			if (!string.IsNullOrEmpty(localized)) {
				return localized;
			}

			return EN;
		}

		/// <summary>
		/// Only exact codes match, so a code such as "fr-CA" or "pt" reaches the default branch and
		/// returns EN.
		/// </summary>
		private string GetStringForDisplayLanguage() {		
			switch (PlayerProfile.GetDisplayLanguage()) {
			case "en":
				return EN;
			case "fr":
				return FR;
			case "es":
				return ES;
			case "de":
				return DE;
			case "ru":
				return RU;
			case "ja":
				return JA;
			case "zh":
				return ZH;
			case "zh-TW":
				return ZHTW;
			case "ko":
				return KO;
			case "pt-BR":
				return PTBR;
			case "pl":
				return PL;
			default:
				return EN;
			}
		}
	}
}
