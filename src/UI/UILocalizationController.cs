/*
 * Holds the display-language settings for UI text: the language codes, the string sheets and font
 * classes that labels refer to, and the font assets swapped in for Japanese and Chinese. On Awake
 * it sets the latin fonts' last fallback slot for the saved language. SetDisplayLanguage saves a
 * new language, resets that slot and reloads the title scene or the save so existing text is
 * rebuilt.
 */
using Peltetix.SRRW.Engine;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Peltetix.SRRW.UI
{
    public class UILocalizationController : GameMonoBehaviour
    {
        public enum DataSheet
        {
            UIStrings,
            TutorialStrings
        }

        public enum FontClass
        {
            Normal,
            Bold
        }

        /// <summary>
        /// Language codes compared against the profile's display language when choosing fallback
        /// fonts.
        /// </summary>
        public const string ENGLISH = "en";
        public const string FRENCH = "fr";
        public const string SPANISH = "es";
        public const string GERMAN = "de";
        public const string BRAZILIAN_PORTUGUESE = "pt-BR";
        public const string POLISH = "pl";
        public const string RUSSIAN = "ru";
        public const string CHINESE_SIMPLIFIED = "zh";
        public const string CHINESE_TRADITIONAL = "zh-TW";
        public const string KOREAN = "ko";
        public const string JAPANESE = "ja";

        [Header("Fonts")]
        [SerializeField] private TMP_FontAsset latinFontAsset = null;
        [SerializeField] private TMP_FontAsset japaneseFontAsset = null;
        [SerializeField] private TMP_FontAsset chineseFontAsset = null;
        [SerializeField] private TMP_FontAsset chineseTraditionalFontAsset = null;

        [Header("Bold Fonts")]
        [SerializeField] private TMP_FontAsset latinBoldFontAsset = null;
        [SerializeField] private TMP_FontAsset japaneseBoldFontAsset = null;
        [SerializeField] private TMP_FontAsset chineseBoldFontAsset = null;
        [SerializeField] private TMP_FontAsset chineseTraditionalBoldFontAsset = null;


        /// <summary>
        /// Font overrides keyed by language code, one dictionary per font class, read by
        /// GetFontOverride.
        /// </summary>
        private Dictionary<string, LocalizationFontOverride> overrides = new Dictionary<string, LocalizationFontOverride>();
        private Dictionary<string, LocalizationFontOverride> boldOverrides = new Dictionary<string, LocalizationFontOverride>();
        private bool isInitialized = false;


        private void Awake()
        {
            Init();
        }

        private void Init()
        {
            // Guards against a second run, so the fallbacks are configured once from the saved
            // language.
            if(isInitialized)
            {
                return;
            }

            ConfigureFontAssetFallbacks(GetDisplayLanguage());

            isInitialized = true;
        }

        public LocalizationFontOverride GetFontOverride(string languageCode, FontClass fontClass)
        {
            // Returns the override for the language from the dictionary of the given class, or
            // null when there is none.
            switch(fontClass)
            {
                case FontClass.Normal:
                    if(overrides.ContainsKey(languageCode))
                    {
                        return overrides[languageCode];
                    }
                    
                    break;

                case FontClass.Bold:
                    if(boldOverrides.ContainsKey(languageCode))
                    {
                        return boldOverrides[languageCode];
                    }
                    
                    break;

                default:
                    return null;
            }

            return null;
        }

        public bool ApplyFontOverride(TextMeshProUGUI text, FontClass fontClass)
        {
            return false;
        }

        public string GetDisplayLanguage()
        {
            return PlayerProfile.GetDisplayLanguage();
        }

        public void SetDisplayLanguage(string language)
        {
            PlayerProfile.SetDisplayLangauge(language);
            PlayerProfile.Save();

            ConfigureFontAssetFallbacks(language);

            // On the title screen the title scene is loaded again; elsewhere the game is
            // quick-saved and then quick-loaded, so the current state comes back under the new
            // language. Saving must come before loading.
            if (SceneManager.GetActiveScene().name.Equals("Title"))
            {
                GameController.TransitionToTitleScene(false, false);
            }
            else
            {
                GameController.QuickSave();
                GameController.QuickLoad();
            }
        }

        private void ConfigureFontAssetFallbacks(string language)
        {
            // Only the last entry of each latin fallback table is replaced, and the index from the
            // regular table is used for the bold one too, so both tables need the same length.
            // These are shared font assets, so the change reaches every text using them. Other
            // languages leave that entry holding whatever asset it last had.
            int fallbackIndex = latinFontAsset.fallbackFontAssetTable.Count - 1;

            // Example: for "ja" the regular latin font falls back to japaneseFontAsset and the
            // bold one to japaneseBoldFontAsset.
            if (language.Equals(JAPANESE))
            {
                latinFontAsset.fallbackFontAssetTable[fallbackIndex] = japaneseFontAsset;
                latinBoldFontAsset.fallbackFontAssetTable[fallbackIndex] = japaneseBoldFontAsset;
            }
            else if (language.Equals(CHINESE_SIMPLIFIED))
            {
                latinFontAsset.fallbackFontAssetTable[fallbackIndex] = chineseFontAsset;
                latinBoldFontAsset.fallbackFontAssetTable[fallbackIndex] = chineseBoldFontAsset;
            }
            else if (language.Equals(CHINESE_TRADITIONAL))
            {
                latinFontAsset.fallbackFontAssetTable[fallbackIndex] = chineseTraditionalFontAsset;
                latinBoldFontAsset.fallbackFontAssetTable[fallbackIndex] = chineseTraditionalBoldFontAsset;
            }
        }
    }
}
