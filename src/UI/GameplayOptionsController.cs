/*
 * Holds the gameplay options panel's toggles, fast-forward slider and button group as read-only
 * properties for other code to drive. It adds two setters that first run Init when isInitialized
 * is false: one shows or hides the gamepad-disable row depending on whether the game runs on PC,
 * the other moves the fast-forward slider from an integer setting.
 */
using UnityEngine;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    public class GameplayOptionsController : AnimatingPanel
    {
        [Header("Gameplay Options")]
        [SerializeField]
        private NavigableButton alwaysFastForwardInCombatToggle;
        [SerializeField]
        private NavigableSliderBar fastForwardSpeedSlider;
        [SerializeField]
        private NavigableButton alwaysRunOnMapToggle;
        [SerializeField]
        private NavigableButton instantCampingAnimationsToggle;
        [SerializeField]
        private NavigableButton suppressMapChatterToggle;

        /// <summary>
        /// This row holds the gamepad-disable toggle; EnablePCOnlyControls activates it only when
        /// isPC is true.
        /// </summary>
        [Header("Disable Gamepad Input")]
        [SerializeField]
        private GameObject disableGamepadRoot;
        [SerializeField]
        private NavigableButton disableGamepadToggle;

        [Header("Button Groups")]
        [SerializeField]
        private NavigableButtonGroup buttonGroup;

        public NavigableButton AlwaysFastForwardInCombatToggle => alwaysFastForwardInCombatToggle;
        public NavigableSliderBar FastForwardSpeedSlider => fastForwardSpeedSlider;
        public NavigableButton AlwaysRunOnMapToggle => alwaysRunOnMapToggle;
        public NavigableButton InstantCampingAnimationsToggle => instantCampingAnimationsToggle;
        public NavigableButton SuppressMapChatterToggle => suppressMapChatterToggle;
        public NavigableButton DisableGamepadToggle => disableGamepadToggle;
        public NavigableButtonGroup ButtonGroup => buttonGroup;

        protected override void Init()
        {
            base.Init();
        }

        public void EnablePCOnlyControls(bool isPC, GameMenuController.PauseContext pauseContext)
        {
            // Init runs here first, so this can be called before the panel has shown itself.
            if(!isInitialized)
            {
                Init();
            }

            disableGamepadRoot.SetActive(isPC);
        }

        public void SetFastForwardSpeedFillBar(int value)
        {
            if (!isInitialized)
            {
                Init();
            }

            // The slider has only two stops: 0 leaves it empty, and any other value, for example 1
            // or 3, fills it completely.
            float normalizedValue = value == 0 ? 0.0f : 1.0f;
            fastForwardSpeedSlider.SetSliderNormalizedValue(normalizedValue);
        }
    }
}
