/*
 * Top-level squad selection screen that holds the unit selector, info panels, hero perk and
 * difficulty panels, buttons and bio panel. It exposes each of them through a read-only property
 * for the code that drives the screen. It passes the unit lists and the input listener on to its
 * child panels. On input scheme changes it only shows the back button under keyboard and mouse,
 * and hides it otherwise. Init sets the starting state of the error popup, the power and card info
 * background, and the card highlighting effects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class SquadSelectView : AnimatingPanel
    {
        public const int MAX_UNITS = 14;
        public const int MAX_UNITS_IN_SQUAD = 3;

        [Header("Squad Selection")]

        [SerializeField] private SquadUnitSelector unitSelector = null;
        [SerializeField] private RosterUnitInfoPanel unitInfoPanel = null;
        [SerializeField] private NavigableButton startGameButton = null;
        [SerializeField] private NavigableButton backButton = null;
        [SerializeField] private SimpleTextPopup errorPopup = null;
        [SerializeField] private HeroPerkSelectPanel heroPerkSelectPanel = null;
        [SerializeField] private DifficultySelectPanel difficultySelectPanel = null;
        [SerializeField] private PowerInfoPanels powerInfoPanels = null;
        [SerializeField] private CamaraderieCard cardInfoPanel = null;
        [SerializeField] private NavigableButtonGroupCollection buttonCollection = null;
        [SerializeField] private AnimatingPanel mousePowerAndCardInfoBG = null;

        [Header("Unit Bio")]

        [SerializeField] private AnimatingPanel bioPanel = null;
        [SerializeField] private TextMeshProUGUI bioText = null;

        public SquadUnitSelector UnitSelector { get { return unitSelector; } }
        public RosterUnitInfoPanel UnitInfoPanel { get { return unitInfoPanel; } }
        public NavigableButton StartGameButton { get { return startGameButton; } }
        public NavigableButton BackButton { get { return backButton; } }
        public SimpleTextPopup ErrorPopup { get { return errorPopup; } }
        public HeroPerkSelectPanel HeroPerkSelectPanel { get { return heroPerkSelectPanel; } }
        public DifficultySelectPanel DifficultySelectPanel { get { return difficultySelectPanel; } }
        public PowerInfoPanels PowerInfoPanels { get { return powerInfoPanels; } }
        public CamaraderieCard CardInfoPanel { get { return cardInfoPanel; } }
        public NavigableButtonGroupCollection ButtonCollection { get { return buttonCollection; } }
        public AnimatingPanel MousePowerAndCardInfoBG { get { return mousePowerAndCardInfoBG; } }

        private GameInputListener inputListener;

        public bool IsShowingBio { get; private set; }

        private List<Unit> units;
        private List<Unit> lockedUnits;
        private List<Unit> hiddenUnits;

        protected override void Init()
        {
            errorPopup.Configure(true, true, true);
            // The power and card info background starts hidden.
            mousePowerAndCardInfoBG.SetVisible(false, 0f);
            cardInfoPanel.EnableHighlightingEffects(false);
            base.Init();
        }

        public void SetInputListener(GameInputListener inputListener)
        {
            if (isInitialized == false)
            {
                Init();
            }

            // Replacing the listener unsubscribes the old one first. The perk panel and start
            // button are set up only for a non-null listener, while the unit selector always
            // receives the listener, null included.
            if (this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;
            }

            this.inputListener = inputListener;

            if (this.inputListener != null)
            {
                heroPerkSelectPanel.SetInputListener(inputListener);
                startGameButton.ConfigureInputIcon(this.inputListener, "UIConfirm");
                this.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;
            }

            unitSelector.SetInputListener(inputListener);
        }

        /// <summary>
        /// Stores the three lists and hands them to the unit selector unchanged.
        /// </summary>
        public void SetUnits(List<Unit> units, List<Unit> lockedUnits, List<Unit> hiddenUnits)
        {
            if (isInitialized == false)
            {
                Init();
            }

            this.units = units;
            this.lockedUnits = lockedUnits;
            this.hiddenUnits = hiddenUnits;

            unitSelector.SetUnits(units, lockedUnits, hiddenUnits);
        }

        public void ShowBio(bool doShow)
        {
            if (isInitialized == false)
            {
                Init();
            }

            bioPanel.SetVisible(doShow);
            // IsShowingBio follows the last state requested here.
            IsShowingBio = doShow;
        }

        public void SetBioText(string text)
        {
            if (isInitialized == false)
            {
                Init();
            }

            bioText.text = text;
        }

        private void InputListener_OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
        {
            // Runs only on scheme changes. SetInputListener does not call it, so the back button
            // keeps its current visibility until the first change after a listener is set.
            backButton.SetVisible(inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);
        }
    }
}
