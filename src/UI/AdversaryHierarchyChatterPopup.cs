/*
 * Shows one line of adversary chatter with the speaker's name, portrait and a voiced text reveal,
 * and closes on confirm. Configure must be called for each line: it fills the views, sets the
 * reveal voice pitch from the adversary's data, refreshes the input prompt and resets the skip
 * flag. Confirm input arrives through OnConfirm, either from the caller or from the on-screen
 * mouse button wired up in Init.
 */
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class AdversaryHierarchyChatterPopup : AnimatingPanel
    {
        [Header("Chatter Popup")]
        [SerializeField] protected NavigableButtonGroup navigableButtonGroup = null;
        [SerializeField] private TextMeshProUGUI nameText = null;
        [SerializeField] private TextMeshProUGUI phraseText = null;
        [SerializeField] private NavigableButton mouseInputButton = null;
        [SerializeField] private Image inputIcon = null;
        [SerializeField] private UnitPortrait portrait = null;
        [SerializeField] private TextMeshTextRevealAnimator textRevealAnimator = null;
        [SerializeField] private AudioClip onConfirmAudio = null;


        /// <summary>
        /// Set once the first confirm has cut the reveal short, so the next confirm closes the
        /// popup instead.
        /// </summary>
        private bool skippedTextAnimation = false;


        protected override void Init()
        {
            base.Init();

            mouseInputButton.OnSelected += OnMouseInputButtonSelected;
        }

        public void Configure(IAdversaryChatter chatter)
        {
            if(!isInitialized)
            {
                Init();
            }

            nameText.text = chatter.Adversary.FullName;
            phraseText.text = chatter.Phrase;
            portrait.SetPortrait(chatter.Adversary, null);
            textRevealAnimator.SetTextVoicePitch(chatter.Adversary.AdversaryData.voicePitch);

            UpdateInput();

            skippedTextAnimation = false;
        }

        public void OnInputSchemeChanged(ControllerSupport.GameInputScheme scheme)
        {
            UpdateInput();
        }

        public void OnConfirm()
        {
            AudioController.Play(onConfirmAudio, 1, false, AudioController.MixerGroup.UI);

            // Two-step dismissal: while the reveal is still animating, the first confirm shows the
            // whole phrase at once; after that, or if the reveal had already finished, confirm
            // hides the popup. The confirm sound plays in both cases.
            if(!skippedTextAnimation && textRevealAnimator.IsAnimating)
            {
                textRevealAnimator.RevealTextInstantly();
                skippedTextAnimation = true;
            }
            else
            {
                SetVisible(false);
            }
        }

        public void OnDirectionalInput(Vector2 direction)
        {
            navigableButtonGroup.NavigateTowards(direction);
        }

        private void UpdateInput()
        {
            // The mouse button only appears under keyboard and mouse; the prompt icon is chosen
            // for the UIConfirm action using the same flag.
            bool isKeyboard = MapController.InputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse;

            mouseInputButton.gameObject.SetActive(isKeyboard);
            inputIcon.sprite = MapController.InputListener.GetPlatformSpriteForInputAction("UIConfirm", isKeyboard);
        }

        private void OnMouseInputButtonSelected(NavigableButton button, bool selected)
        {
            // Deselection events are ignored, so only selecting the button counts as a confirm.
            if(selected)
            {
                OnConfirm();
            }
        }
    }
}
