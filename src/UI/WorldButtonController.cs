/*
 * Drives the row of world-screen buttons shown over the planet view. Configure stores an input
 * listener, and UpdateJoystickIcons asks it for one glyph sprite per button, or clears the glyphs
 * when there is no listener or keyboard and mouse are active. UpdateButtonVisibility reads global
 * game state to pick which buttons appear. It fades the whole panel in or out only when that
 * choice differs from whether the panel is showing. Init hides every button first.
 */
using DG.Tweening;
using static Peltetix.SRRW.Engine.Mission;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class WorldButtonController : FadeAndScalePanel
    {
        [SerializeField] 
        private NavigableButtonGroup buttonGroup;
        
        [SerializeField]
        private WorldButton mapButton;

        [SerializeField]
        private WorldButton rosterButton;
        
        [SerializeField]
        private WorldButton merchantButton;
        
        [SerializeField]
        private WorldButton persistentEventButton;
        
        [SerializeField]
        private WorldButton mapLinkButton;

        [SerializeField]
        private WorldButton leavePlanetButton;
        /// <summary>
        /// Null until Configure is called, and while it is null the button glyphs are cleared
        /// rather than filled in.
        /// </summary>
        private BasicUIInputListener inputListener;


        public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }
        public WorldButton MapButton { get { return mapButton; } }
        public WorldButton RosterButton { get { return rosterButton; } }
        public WorldButton MerchantButton { get { return merchantButton; } }
        public WorldButton PersistentEventButton { get { return persistentEventButton; } }
        public WorldButton MapLinkButton { get { return mapLinkButton; } }
        public WorldButton LeavePlanetButton { get { return leavePlanetButton; } }
        
        
        protected override void Init()
        {
            // Runs before base.Init, so on a first call with no listener configured every glyph is
            // cleared. Each WorldButton initializes itself here if it needs to.
            UpdateJoystickIcons();
            
            mapButton.SetVisible(false);
            rosterButton.SetVisible(false);
            merchantButton.SetVisible(false);
            persistentEventButton.SetVisible(false);
            mapLinkButton.SetVisible(false);
            leavePlanetButton.SetVisible(false);

            base.Init();
        }
        
        /// <summary>
        /// Only stores the listener. The glyphs change on the next UpdateJoystickIcons or
        /// UpdateButtonVisibility call.
        /// </summary>
        public void Configure(BasicUIInputListener inputListener)
        {
            this.inputListener = inputListener;
        }

        public void UpdateJoystickIcons()
        {
            // If we have an input listener and are on a joystick, update the button icons
            if (inputListener != null && inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
            {
                // The map button uses the UIBack glyph, matching OnBackButtonPressed selecting it.
                // The other four visible-capable buttons share UIConfirm.
                mapButton.UpdateInputImage(inputListener.GetPlatformSpriteForInputAction("UIBack"));
                rosterButton.UpdateInputImage(inputListener.GetPlatformSpriteForInputAction("ShowRoster"));
                merchantButton.UpdateInputImage(inputListener.GetPlatformSpriteForInputAction("UIConfirm"));
                persistentEventButton.UpdateInputImage(inputListener.GetPlatformSpriteForInputAction("UIConfirm"));
                mapLinkButton.UpdateInputImage(inputListener.GetPlatformSpriteForInputAction("UIConfirm"));
                leavePlanetButton.UpdateInputImage(inputListener.GetPlatformSpriteForInputAction("UIConfirm"));
            }
            // Otherwise clear the icons
            else
            {
                mapButton.UpdateInputImage(null);
                rosterButton.UpdateInputImage(null);
                merchantButton.UpdateInputImage(null);
                persistentEventButton.UpdateInputImage(null);
                mapLinkButton.UpdateInputImage(null);
                leavePlanetButton.UpdateInputImage(null);
            }
        }
        
        public void UpdateButtonVisibility()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Buttons show only when the map and game menu are closed, no combat or event is
            // running, and a mission exists and is ongoing. A null mission hides them.
            var doShowButtons = !MapController.IsOpen && !GameMenuController.IsToggledOn && !Game.IsInCombat() && !Game.EventDirector.HasActiveEvent 
                                && Game.ActiveMission != null && Game.ActiveMission.State == MissionState.Ongoing;

            if (doShowButtons)
            {
                // Even in that state, the map button hides while map travel is blocked, and leave
                // planet appears only when the mission can end. Merchant, persistent event and map
                // link are hidden in both branches.
                ShowMapButton(!Game.IsMapTravelBlocked);
                ShowRosterButton(true);
                ShowMerchantButton(false);
                ShowPersistentEventButton(false);
                ShowMapLinkButton(false);
                ShowLeavePlanetButton(Game.CanEndMission());
                
            }
            else
            {
                ShowMapButton(false);
                ShowRosterButton(false);
                ShowMerchantButton(false);
                ShowPersistentEventButton(false);
                ShowMapLinkButton(false);
                ShowLeavePlanetButton(false);
            }
            
            UpdateJoystickIcons();

            // The panel fades only on a change of state. For example, when doShowButtons is true
            // and the panel is already showing, no SetVisible call is made.
            if (doShowButtons && !IsShowing)
            {
                SetVisible(true, 0.3f);
            }
            else if (!doShowButtons && IsShowing)
            {
                SetVisible(false, 0.2f);
            }
        }

        /// <summary>
        /// Selects the map button only if it is visible. The bool from SelectIfVisible is ignored,
        /// so a hidden map button means nothing happens.
        /// </summary>
        public void OnBackButtonPressed()
        {
            SelectIfVisible(mapButton);
        }

        #region Sub-Buttons
        
        private void ShowMapButton(bool doShow)
        {
            ShowButton(mapButton, doShow);
        }
        
        private void ShowRosterButton(bool doShow)
        {
            ShowButton(rosterButton, doShow);
        }
        
        private void ShowMerchantButton(bool doShow)
        {
            ShowButton(merchantButton, doShow);
        }
        
        /// <summary>
        /// Text is optional, and the current callers pass none, so these labels keep whatever they
        /// already show.
        /// </summary>
        private void ShowPersistentEventButton(bool doShow, string text = null)
        {
            ShowButton(persistentEventButton, doShow, text);
        }
        
        private void ShowMapLinkButton(bool doShow, string text = null)
        {
            ShowButton(mapLinkButton, doShow, text);
        }
        
        private void ShowLeavePlanetButton(bool doShow)
        {
            ShowButton(leavePlanetButton, doShow);
        }
        
        private void ShowButton(WorldButton button, bool doShow, string text = null)
        {
            button.SetVisible(doShow);
            
            // Null or empty text leaves the existing label unchanged rather than blanking it.
            if (!string.IsNullOrEmpty(text))
            {
                button.UpdateLabelText(text);
            }
        }
        
        #endregion
        
        #region Helpers
        
        private bool SelectIfVisible(WorldButton button)
        {
            if (button.IsVisible)
            {
                button.Select(true);
                return true;
            }
            
            return false;
        }
        
        #endregion
    }
}
