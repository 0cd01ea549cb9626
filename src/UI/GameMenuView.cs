/*
 * Holds the game menu's panels, shared popups and audio clips as serialized fields and exposes
 * them through read-only properties. IsAPanelAnimating checks the listed panels in turn and
 * returns true as soon as one is animating in or out. The tutorials panel answers through its own
 * IsAPanelAnimating. The view also takes charge of the last background texture it is given: it
 * destroys that texture when a new one is set, when ResetBackgroundImage is called, or when the
 * view itself is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class GameMenuView : GameMonoBehaviour
    {
        //--------------------------------------------------------------------------
        // INSPECTOR PROPERTIES 
        [Header("View")]
        [SerializeField] private AnimatingPanel backgroundPanel = default;
        [SerializeField] private RawImage backgroundImage = default;
        [SerializeField] private AnimatingPanel contentRoot = default;

        [Space(8f)]
        [SerializeField] private GameMenuTopMenuButtons topMenuButtons = default;
        [SerializeField] private BasicInfoCell difficultyInfo = default;
        [SerializeField] private GameMenuSquadPreviewController squadPreview = default;
        [SerializeField] private GameMenuSquadLevelUpPanel squadLevelUpPanel = default;
        [SerializeField] private GameMenuUnitDetailsPanel unitDetailsPanel = default;
        [SerializeField] private GameMenuEquipmentPanel equipmentPanel = default;
        [SerializeField] private UnitLevelUpPanel unitLevelUpPanel = default;
        [SerializeField] private RosterUnitSelectPanel formationPanel = default;
        [SerializeField] private GameMenuTutorialsPanel tutorialsPanel = default;
        [SerializeField] private GameMenuScoreCardHistoryPanel scoreCardsPanel = default;
        [SerializeField] private OptionsView optionsPanel = default;

        [Header("Shared Panels")]
        [SerializeField] private SimpleTextPopup errorMessagePopup = default;
        [SerializeField] private ButtonInfoBar buttonInfoBar = default;
        [SerializeField] private NavigableButton mouseBackButton = default;
        [SerializeField] private SimpleDialogPopup systemDialog = default;

        [Header("Audio")]
        [SerializeField] private AudioClip revivalAudio = default;
        [SerializeField] private AudioClip insufficientLevelAudio = default;


        //--------------------------------------------------------------------------
        // PROPERTIES
        public AnimatingPanel BackgroundPanel { get { return backgroundPanel; } }
        public AnimatingPanel ContentRoot { get { return contentRoot; } }
        public GameMenuTopMenuButtons TopMenuButtons { get { return topMenuButtons; } }
        public BasicInfoCell DifficultyInfo { get { return difficultyInfo; } }
        public GameMenuSquadPreviewController SquadPreview { get { return squadPreview; } }
        public GameMenuSquadLevelUpPanel SquadLevelUpPanel { get { return squadLevelUpPanel; } }
        public GameMenuUnitDetailsPanel UnitDetailsPanel { get { return unitDetailsPanel; } }
        public GameMenuEquipmentPanel EquipmentPanel { get { return equipmentPanel; } }
        public UnitLevelUpPanel UnitLevelUpPanel { get { return unitLevelUpPanel; } }
        public RosterUnitSelectPanel FormationPanel { get { return formationPanel; } }
        public GameMenuTutorialsPanel TutorialsPanel { get { return tutorialsPanel; } }
        public GameMenuScoreCardHistoryPanel ScoreCardsPanel { get { return scoreCardsPanel; } }
        public OptionsView OptionsPanel { get { return optionsPanel; } }

        public SimpleTextPopup ErrorMessagePopup { get { return errorMessagePopup; } }
        public ButtonInfoBar ButtonInfoBar { get { return buttonInfoBar; } }
        public NavigableButton MouseBackButton { get { return mouseBackButton; } }
        public SimpleDialogPopup SystemDialog { get { return systemDialog; } }

        public AudioClip RevivalAudio { get { return revivalAudio; } }
        public AudioClip InsufficientLevelAudio { get { return insufficientLevelAudio; } }

        /// <summary>
        /// The texture last passed to SetBackgroundImage. The view treats it as its own and
        /// destroys it.
        /// </summary>
        private Texture2D bgTexture = null;

        //--------------------------------------------------------------------------
        // PUBLIC METHODS
        private void OnDestroy()
        {
            ResetBackgroundImage();
        }

        /// <summary>
        /// Checks the listed panels in turn and stops at the first one found animating. It returns
        /// false only if none of them is.
        /// </summary>
        public bool IsAPanelAnimating()
        {
            if (TopMenuButtons.IsAnimatingInOrOut)
            {
                return true;
            }

            if (SquadPreview.IsAnimatingInOrOut)
            {
                return true;
            }

            if (SquadLevelUpPanel.IsAnimatingInOrOut)
            {
                return true;
            }

            if (UnitDetailsPanel.IsAnimatingInOrOut)
            {
                return true;
            }

            if (EquipmentPanel.IsAnimatingInOrOut)
            {
                return true;
            }

            if (FormationPanel.IsAnimatingInOrOut)
            {
                return true;
            }

            // The tutorials panel is asked through its own method rather than a single
            // IsAnimatingInOrOut flag.
            if (TutorialsPanel.IsAPanelAnimating())
            {
                return true;
            }

            if (ScoreCardsPanel.IsAnimatingInOrOut)
            {
                return true;
            }

            if (OptionsPanel.IsAnimatingInOrOut)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The previous texture is destroyed before the new one is stored. A caller must not keep
        /// using a texture after replacing it, and the new texture will be destroyed by this view
        /// later.
        /// </summary>
        public void SetBackgroundImage(Texture2D texture)
        {
            ResetBackgroundImage();
            bgTexture = texture;

            backgroundImage.texture = texture;
        }

        /// <summary>
        /// Destroys the held texture if there is one. Neither the field nor the RawImage texture is
        /// changed here.
        /// </summary>
        public void ResetBackgroundImage()
        {
            if (bgTexture != null)
            {
                Destroy(bgTexture);
            }
        }
    }
}
