/*
 * Holds the options screen's references and exposes them through read-only properties for the
 * options state machine. These are the tab buttons, their navigation group and collection, the
 * system dialog, and the five sub-panel controllers. It is also the object whose
 * OnShowAnimationComplete and OnHideAnimationComplete events the opening and closing states wait
 * on. IsAPanelAnimating reports whether any sub-panel is mid-animation. The two cycle methods step
 * the tab group's selection forward or back.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class OptionsView : AnimatingPanel
    {
        #region Variables
        [Header("Options View")]
        [SerializeField] private NavigableButton audioOptionsButton = null;
        [SerializeField] private NavigableButton languageOptionsButton = null;
        [SerializeField] private NavigableButton graphicsOptionsButton = null;
        [SerializeField] private NavigableButton gameplayOptionsButton = null;
        [SerializeField] private NavigableButton userSettingsOptionsButton = null;
        /// <summary>
        /// The group that directional and confirm input act on while the tab list is active.
        /// </summary>
        [SerializeField] private NavigableButtonGroup tabButtonGroup;
        [SerializeField] private NavigableButtonGroupCollection buttonCollection = null;
        [Space(8.0f)]
        [SerializeField] private SimpleDialogPopup systemDialog = null;
        /// <summary>
        /// Sub-panels shown over the tab list. Each exposes IsAnimatingInOrOut, which
        /// IsAPanelAnimating checks.
        /// </summary>
        [SerializeField] private AudioOptionsController audioOptionsController = null;
        [SerializeField] private LanguageOptionsController languageOptionsController = null;
        [SerializeField] private GraphicsOptionsController graphicsOptionsController = null;
        [SerializeField] private GameplayOptionsController gameplayOptionsController = null;
        [SerializeField] private UserSettingsOptionsController userSettingsOptionsController = null;
        #endregion

        #region Properties
        public SimpleDialogPopup SystemDialog
        {
            get
            {
                return systemDialog;
            }

        }

        public AudioOptionsController AudioOptionsController
        {
            get
            {
                return audioOptionsController;
            }

        }

        public LanguageOptionsController LanguageOptionsController
        {
            get
            {
                return languageOptionsController;
            }
        }

        public GraphicsOptionsController GraphicsOptionsController
        {
            get
            {
                return graphicsOptionsController;
            }
        }

        public GameplayOptionsController GameplayOptionsController
        {
            get
            {
                return gameplayOptionsController;
            }
        }

        public UserSettingsOptionsController UserSettingsOptionsController
        {
            get
            {
                return userSettingsOptionsController;
            }
        }

        public NavigableButton AudioOptionsButton
        {
            get
            {
                return audioOptionsButton;
            }
        }

        public NavigableButton GraphicsOptionsButton
        {
            get
            {
                return graphicsOptionsButton;
            }
        }

        public NavigableButton GameplayOptionsButton
        {
            get
            {
                return gameplayOptionsButton;
            }
        }

        public NavigableButton LanguageOptionsButton
        {
            get
            {
                return languageOptionsButton;
            }
        }

        public NavigableButton UserSettingsOptionsButton
        {
            get
            {
                return userSettingsOptionsButton;
            }
        }

        public NavigableButtonGroup TabButtonGroup
        {
            get
            {
                return tabButtonGroup;
            }
        }

        public NavigableButtonGroupCollection ButtonCollection
        {
            get
            {
                return buttonCollection;
            }
        }

        #endregion

        #region Initialization
        /// <summary>
        /// Adds nothing to the base panel setup.
        /// </summary>
        protected override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Checks the audio, language, graphics, gameplay and user-settings panels in that order
        /// and returns true at the first one animating in or out. It returns false only if all five
        /// are idle. None of the five references is null-checked, so all must be assigned.
        /// </summary>
        public bool IsAPanelAnimating()
        {
            if(this.audioOptionsController.IsAnimatingInOrOut)
            {
                return true;
            }
            if(this.languageOptionsController.IsAnimatingInOrOut)
            {
                return true;
            }
            if(this.graphicsOptionsController.IsAnimatingInOrOut)
            {
                return true;
            }
            if(this.gameplayOptionsController.IsAnimatingInOrOut)
            {
                return true;
            }
            if(this.UserSettingsOptionsController.IsAnimatingInOrOut)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Steps the tab group's selection to the next button; CyclePreviousTab steps it back.
        /// </summary>
        public void CycleNextTab()
        {
            tabButtonGroup.SelectNextButton();
        }

        public void CyclePreviousTab()
        {
            tabButtonGroup.SelectPreviousButton();
        }
        #endregion
    }
}
