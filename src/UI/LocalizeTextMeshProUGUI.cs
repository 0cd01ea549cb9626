/*
 * Fills a TextMeshPro label from a localization key each time the object is enabled, then hands
 * the label to the localization controller to apply a font override for its font class.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class LocalizeTextMeshProUGUI : GameMonoBehaviour
    {
        [SerializeField] private string key = null;
        [SerializeField] private UILocalizationController.DataSheet dataSheet = UILocalizationController.DataSheet.UIStrings;
        [SerializeField] private UILocalizationController.FontClass fontClass = UILocalizationController.FontClass.Normal;


        private bool isInitialized = false;
        private TextMeshProUGUI textMesh;


        private void Init()
        {
            textMesh = GetComponent<TextMeshProUGUI>();

            isInitialized = true;
        }

        private void OnEnable()
        {
            if(!isInitialized)
            {
                Init();
            }

            // Runs on every enable, so a label re-enabled after a language change picks up the new
            // string.
            UpdateView();
        }

        public void UpdateView()
        {
            if(!isInitialized)
            {
                Init();
            }

            // Without a game controller the label is left untouched.
            if(GameController == null)
            {
                return;
            }

            // An empty key keeps the existing text but still goes through the font override.
            if(!string.IsNullOrEmpty(key))
            {
                string phrase = string.Empty;

                // The data sheet picks which string table the key is read from.
                switch(dataSheet)
                {
                    case UILocalizationController.DataSheet.UIStrings:
                        phrase = GameController.GetUIString(key);
                        break;

                    case UILocalizationController.DataSheet.TutorialStrings:
                        phrase = GameController.GetTutorialString(key);
                        break;
                }

                textMesh.text = phrase;
            }

            if(GameController.UILocalizationController != null)
            {
                GameController.UILocalizationController.ApplyFontOverride(textMesh, fontClass);
            }
        }
    }
}
