/*
 * Exposes the title screen's top-menu buttons and their navigation group as read-only properties
 * so that other code can wire their events. All of them are assigned in the Unity inspector. The
 * panel adds no behavior beyond what AnimatingPanel provides.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class TitleTopMenuButtons : AnimatingPanel
    {
        #region Editor Vars
        [Header("Top Menu Buttons"), SerializeField] NavigableButton playButton = null;
        [SerializeField] NavigableButton optionsButton = null;
        [SerializeField] NavigableButton discordButton = null;
        [SerializeField] NavigableButton creditsButton = null;
        [SerializeField] NavigableButton exitToDesktopButton = null;
        [SerializeField] NavigableButtonGroup buttonGroup = null;
        #endregion

        public NavigableButton PlayButton { get { return playButton; } }
        public NavigableButton OptionsButton { get { return optionsButton; } }
        public NavigableButton DiscordButton { get { return discordButton; } }
        public NavigableButton CreditsButton { get { return creditsButton; } }
        public NavigableButton ExitToDesktopButton { get { return exitToDesktopButton; } }
        public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }
    }
}
