/*
 * Shows one spoken line in an event popup, from either a hero or an adversary, and makes confirm a
 * two-step action. UpdateView fills the name, phrase, voice pitch and portrait from the event
 * stage. It also stores the stage so that OnConfirm can later dismiss it. While the text reveal is
 * still running, the first confirm only finishes the reveal; the next confirm dismisses the event.
 * Under keyboard and mouse input a mouse button is shown, and clicking it goes through the same
 * confirm path.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class AdversaryChatterEventPopup : BaseEventPopup
    {
        [SerializeField] private TextMeshProUGUI nameText = null;
        [SerializeField] private TextMeshProUGUI phraseText = null;
        [SerializeField] private NavigableButton mouseInputButton = null;
        [SerializeField] private Image inputIcon = null;
        [SerializeField] private GameObject portraitRoot = null;
        [SerializeField] private UnitPortrait portrait = null;
        [SerializeField] private UnitPortraitAnimationController portraitAnimation = null;
        [SerializeField] private TextMeshTextRevealAnimator textRevealAnimator = null;

        [SerializeField] private AudioClip onConfirmAudio = null;

        private Engine.EventStage eventStage = null;
        /// <summary>
        /// Cleared at the end of every UpdateView, so each new line allows one press that skips the
        /// reveal before a press can dismiss.
        /// </summary>
        private bool skippedTextAnimation = false;

        protected override void Init()
        {
            base.Init();

            mouseInputButton.OnSelected += OnMouseInputButtonSelected;
        }

        public override void UpdateView(Engine.EventStage eventStage)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.eventStage = eventStage;

            // Hero chatter is checked first, so a hero line wins when both are set. When neither
            // is set, the texts, pitch and portrait keep whatever the previous call left.
            if (eventStage.HeroChatter != null)
            {
                nameText.text = eventStage.HeroChatter.Unit.FullName;
                phraseText.text = eventStage.HeroChatter.Phrase;
                textRevealAnimator.SetTextVoicePitch(eventStage.HeroChatter.Unit.UnitData.voicePitch);

                // A hero line hides the static portrait root and drives the animated portrait. An
                // adversary line hides the animation object and shows the static portrait instead.
                portraitRoot.SetActive(false);
                portraitAnimation.SetAnimation(eventStage.HeroChatter.Unit, eventStage.HeroChatter.Emotion);
            }
            else if (eventStage.AdversaryChatter != null)
            {
                nameText.text = eventStage.AdversaryChatter.Adversary.FullName;
                phraseText.text = eventStage.AdversaryChatter.Phrase;
                textRevealAnimator.SetTextVoicePitch(eventStage.AdversaryChatter.Adversary.AdversaryData.voicePitch);

                portraitAnimation.gameObject.SetActive(false);
                portraitRoot.SetActive(true);
                portrait.SetPortrait(eventStage.AdversaryChatter.Adversary, null);
            }

            UpdateInput();

            skippedTextAnimation = false;
        }

        public override void OnConfirm()
        {
            AudioController.Play(onConfirmAudio, 1, false, AudioController.MixerGroup.UI);

            // Example: a press during the reveal completes the text, sets the flag and returns,
            // and a second press reaches DismissEvent. If the reveal has already ended, the first
            // press dismisses. The confirm sound plays on every press.
            if (!skippedTextAnimation && textRevealAnimator.IsAnimating)
            {
                textRevealAnimator.RevealTextInstantly();
                skippedTextAnimation = true;
                return;
            }

            eventStage.DismissEvent();
        }

        public override void OnInputSchemeChanged(ControllerSupport.GameInputScheme scheme)
        {
            UpdateInput();
        }

        private void UpdateInput()
        {
            bool isKeyboardMouse = EventController.InputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse;
            mouseInputButton.gameObject.SetActive(isKeyboardMouse);
            inputIcon.sprite = EventController.InputListener.GetPlatformSpriteForInputAction(ControllerSupport.CustomActionInput.UIConfirm.ToString(), isKeyboardMouse);
        }

        private void OnMouseInputButtonSelected(NavigableButton button, bool selected)
        {
            // Only a selection notification confirms; a deselection notification is ignored.
            if (selected)
            {
                OnConfirm();
            }
        }
    }
}
