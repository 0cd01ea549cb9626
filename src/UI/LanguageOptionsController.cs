/*
 * Turns presses on the language panel's buttons into events. Each language button's OnSelected
 * handler raises OnLanguageButtonSelected with a fixed language tag, and the back button raises
 * OnBackButtonSelected. Every handler ignores calls where isSelected is false. The panel applies
 * no language itself: whoever subscribes, such as the options screen's language state, decides
 * what to do with the tag. ButtonGroup exposes the navigable group, so callers can move the
 * highlight and select a button from controller or keyboard input.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class LanguageOptionsController : AnimatingPanel
    {
        #region Variables
        [Header("Language Options")]
        [SerializeField] private NavigableButton backButton = null;
        [SerializeField] private NavigableButton englishButton = null;
        [SerializeField] private NavigableButton japaneseButton = null;
        [SerializeField] private NavigableButton frenchButton = null;
        [SerializeField] private NavigableButton spanishButton = null;
        [SerializeField] private NavigableButton germanButton = null;
        [SerializeField] private NavigableButton russianButton = null;
        [SerializeField] private NavigableButton chineseButton = null;
        [SerializeField] private NavigableButton chineseTraditionalButton = null;
        [SerializeField] private NavigableButton koreanButton = null;
        [SerializeField] private NavigableButton brazilianButton = null;
        [SerializeField] private NavigableButton polishButton = null;
        #endregion
        /// <summary>
        /// Holds the panel's buttons for highlight navigation and is handed out unchanged through
        /// ButtonGroup.
        /// </summary>
        [SerializeField] private NavigableButtonGroup buttonGroup = null;

        #region Properties
        public NavigableButtonGroup ButtonGroup
        {
            get
            {
                return buttonGroup;
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Both events start with an empty delegate, so they can be raised without a null check
        /// even when nothing has subscribed. The string argument is a language tag such as "en" or
        /// "pt-BR".
        /// </summary>
        public event Action<string> OnLanguageButtonSelected = delegate (string a) { };
        public event Action OnBackButtonSelected = delegate { };
        #endregion

        #region Initialization
        /// <summary>
        /// Attaches one handler to each button before the base panel setup runs. If Init ran a
        /// second time, every handler would be attached twice and each selection would raise its
        /// event twice.
        /// </summary>
        protected override void Init()
        {
            backButton.OnSelected += OnBackSelected;
            englishButton.OnSelected += OnEnglishButtonSelected;
            japaneseButton.OnSelected += OnJapaneseButtonSelected;
            frenchButton.OnSelected += OnFrenchButtonSelected;
            spanishButton.OnSelected += OnSpanishButtonSelected;
            germanButton.OnSelected += OnGermanButtonSelected;
            russianButton.OnSelected += OnRussianButtonSelected;
            chineseButton.OnSelected += OnChineseButtonSelected;
            chineseTraditionalButton.OnSelected += OnChineseTraditionalButtonSelected;
            koreanButton.OnSelected += OnKoreanButtonSelected;
            brazilianButton.OnSelected += OnBrazilianButtonSelected;
            polishButton.OnSelected += OnPolishButtonSelected;
            base.Init();
        }
        #endregion

        #region UI Methods
        /// <summary>
        /// Fires only on the selecting transition, and a call with isSelected false raises nothing.
        /// </summary>
        private void OnBackSelected(NavigableButton button, bool isSelected)
        {
            if(isSelected == true)
            {
                OnBackButtonSelected();
            }
        }

        /// <summary>
        /// All language handlers follow this pattern: on selection each passes its own fixed tag,
        /// for example "en" here, to OnLanguageButtonSelected.
        /// </summary>
        private void OnEnglishButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("en");
            }
        }

        private void OnJapaneseButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("ja");
            }
        }

        private void OnFrenchButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("fr");
            }
        }

        private void OnSpanishButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("es");
            }
        }

        private void OnGermanButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("de");
            }
        }

        private void OnRussianButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("ru");
            }
        }

        private void OnChineseButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("zh");
            }
        }

        /// <summary>
        /// Uses the region-qualified tag "zh-TW", which is distinct from the plain "zh" sent by the
        /// button above.
        /// </summary>
        private void OnChineseTraditionalButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("zh-TW");
            }
        }

        private void OnKoreanButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("ko");
            }
        }

        /// <summary>
        /// Sends the region-qualified tag "pt-BR" rather than a bare language code.
        /// </summary>
        private void OnBrazilianButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("pt-BR");
            }
        }
        private void OnPolishButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnLanguageButtonSelected("pl");
            }
        }
        #endregion
    }
}
