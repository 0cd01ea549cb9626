/*
 * Sets up the map's clickable action bar. Init hides the camp, map overview and free-look buttons
 * before the base panel initialises. ConfigureButtonIcons gives five of the buttons input-prompt
 * icons taken from a listener and action names passed in by the caller. RefreshButtonStates
 * updates visibility and the squad button's label from game state: during the prologue the
 * reset-location and squad buttons are hidden. When a unit level-up is pending, the squad button
 * switches to a different label and shows the notification animation and highlight.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class MapMouseActionBar : AnimatingPanel
    {
        [Header("Action Bar")]
        [SerializeField] private NavigableButton campButton;
        [SerializeField] private NavigableButton mapOverviewButton;
        [SerializeField] private NavigableButton squadButton;
        [SerializeField] private NavigableButton optionsButton;
        [SerializeField] private NavigableButton freeLookButton;
        [SerializeField] private NavigableButton resetLocationButton;
        [SerializeField] private SquadUnitLevelUpNotificationAnimation levelUpNotification;
        [SerializeField] private GameObject levelUpNotificationHighlight;

        public NavigableButton CampButton => campButton;
        public NavigableButton SquadButton => squadButton;
        public NavigableButton OptionsButton => optionsButton;
        public NavigableButton FreeLookButton => freeLookButton;
        public NavigableButton ResetLocationButton => resetLocationButton;

        protected override void Init()
        {
            // These buttons start hidden. The public properties let other code show them later,
            // except the map overview button, which has no accessor.
            campButton.SetVisible(false);
            mapOverviewButton.SetVisible(false);
            freeLookButton.SetVisible(false);
            base.Init();
        }

        public void ConfigureButtonIcons(GameInputListener inputListener, string campAction, string squadAction, string optionsAction, string freeLookAction, string resetLocationAction)
        {
            campButton.ConfigureInputIcon(inputListener, campAction);
            squadButton.ConfigureInputIcon(inputListener, squadAction);
            optionsButton.ConfigureInputIcon(inputListener, optionsAction);
            freeLookButton.ConfigureInputIcon(inputListener, freeLookAction);
            resetLocationButton.ConfigureInputIcon(inputListener, resetLocationAction);
        }

        public void RefreshButtonStates()
        {
            resetLocationButton.SetVisible(!Game.IsPrologue);
            squadButton.SetVisible(!Game.IsPrologue);
            // Read once so the label, the notification and the highlight all agree on the same
            // answer.
            var levelUpPending = Game.IsUnitLevelUpPending();
            // Both labels come from the UI string table by key, so the wording is set there and
            // not in code.
            squadButton.SetText(levelUpPending ? Game.GetUIString("mapMouseActionBarButtonSquadCanLevelUp") : Game.GetUIString("mapMouseActionBarButtonSquad"));
            levelUpNotification.SetVisible(levelUpPending);
            levelUpNotificationHighlight.SetActive(levelUpPending);
        }
    }
}
