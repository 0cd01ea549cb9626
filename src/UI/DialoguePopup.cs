/*
 * Shows one line of dialogue with up to two speaker portraits, reveals the text at the speaking
 * unit's voice pitch, and reports confirmation through OnConfirm. Configure resets the popup for
 * each new line. SelectConfirm, called directly or through the mouse button, uses its first press
 * during a reveal to finish the text, and a later press confirms. Init hooks up the mouse button
 * before the base initialization runs.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A generic in-world popup containing some flavor text.
    /// </summary>
    public class DialoguePopup : AnimatingPanel
    {
        [Header("Dialogue Popup")]
        [SerializeField] TextMeshProUGUI dialogueText;
        [SerializeField] NavigableButton mouseInputButton;
        [SerializeField] GameObject controllerInputContainer;
        [SerializeField] Image inputIcon;
        [SerializeField] TextMeshTextRevealAnimator textRevealAnimator;

        [Space(8)]
        [SerializeField] UnitPortraitAnimationController leftPortraitAnimation;
        [SerializeField] UnitPortraitAnimationController rightPortraitAnimation;
        [SerializeField] Image leftPortraitImage;
        [SerializeField] Image rightPortraitImage;

        [Space(8)]
        [SerializeField] AudioClip onConfirmAudio;

        /// <summary>
        /// Set by SelectConfirm and cleared by Configure, so it reflects only the current line.
        /// </summary>
        bool confirmed;
        /// <summary>
        /// Records that one confirm press was spent finishing the reveal. After that, the next
        /// press confirms even if the animator still reports animating.
        /// </summary>
        bool skippedTextAnimation;

        /// <summary>
        /// Fired when the confirm input is received by this popup.
        /// </summary>
        public event System.Action OnConfirm = () => { };

        public bool Confirmed { get { return confirmed; } }

        /// <inheritdoc/>
        protected override void Init()
        {
            // Init can run lazily from Configure or SelectConfirm through the isInitialized
            // checks. That lets the button subscription exist before the first confirm.
            mouseInputButton.OnSelected += OnMouseInputButtonSelected;

            base.Init();
        }

        /// <summary>
        /// Reconfigures the text in this popup to match <paramref name="dialogueText"/>.
        /// </summary>
        /// <param name="dialogueText">The dialogue text data.</param>
        public void Configure(DialogueText dialogueText)
        {
            if (!isInitialized)
                Init();

            this.dialogueText.text = dialogueText.Text;

            // Both portraits go back to white first, so a grey tint from the previous line doesn't
            // carry over.
            leftPortraitImage.color = Color.white;
            rightPortraitImage.color = Color.white;
            bool leftPopulated = false;
            bool rightPopulated = false;

            // An override unit takes precedence over the unit ID in the data, but the emotion
            // still comes from the data.
            if (dialogueText.OverrideLeftUnit != null)
            {
                // configure the left animator with whatever pre-determined emotion
                leftPortraitAnimation.SetAnimation(dialogueText.OverrideLeftUnit, dialogueText.DialogueTextData.leftEmotion);
                leftPopulated = true;
            }
            else
            {
                // there is no override data, so configure as normal
                if (!string.IsNullOrEmpty(dialogueText.DialogueTextData.leftPortraitUnitID))
                {
                    // configure the left animator
                    leftPortraitAnimation.SetAnimation(dialogueText.DialogueTextData.leftPortraitUnitID, dialogueText.DialogueTextData.leftEmotion);
                    leftPopulated = true;
                }
                else
                {
                    // A side with no unit at all is hidden.
                    leftPortraitAnimation.gameObject.SetActive(false);
                }
            }
                

            if (dialogueText.OverrideRightUnit != null)
            {
                // configure the right animator with whatever pre-determined emotion
                rightPortraitAnimation.SetAnimation(dialogueText.OverrideRightUnit, dialogueText.DialogueTextData.rightEmotion);
                rightPopulated = true;
            }
            else
            {
                // there is no override data, so configure as normal
                if (!string.IsNullOrEmpty(dialogueText.DialogueTextData.rightPortraitUnitID))
                {
                    // configure the right animator
                    rightPortraitAnimation.SetAnimation(dialogueText.DialogueTextData.rightPortraitUnitID, dialogueText.DialogueTextData.rightEmotion);
                    rightPopulated = true;
                }
                else
                {
                    rightPortraitAnimation.gameObject.SetActive(false);
                }
            }

            // Greying happens only when both sides are shown; a lone portrait stays white whoever
            // is speaking.
            if (leftPopulated && rightPopulated)
            {
                // darken the one not speaking
                if (dialogueText.DialogueTextData.isRightUnitSpeaking)
                {
                    leftPortraitImage.color = Color.grey;
                }
                else
                {
                    rightPortraitImage.color = Color.grey;
                }
            }

            // Refreshes the input icon and button for the current input scheme each time a line is
            // configured.
            UpdateInput();

            // voice pitch of the speaking unit
            if ((leftPopulated && rightPopulated && dialogueText.DialogueTextData.isRightUnitSpeaking)
                || (rightPopulated && !leftPopulated))
            {
                // The right unit's pitch is used when both sides are shown and the right one
                // speaks, or when only the right side is shown; every other case uses the left
                // animator's unit.
                textRevealAnimator.SetTextVoicePitch(Game.GetUnitData(rightPortraitAnimation.UnitID).voicePitch);
            }
            else
            {
                textRevealAnimator.SetTextVoicePitch(Game.GetUnitData(leftPortraitAnimation.UnitID).voicePitch);
            }

            // The flags are reset after starting the reveal, so the previous line's skip or
            // confirmation has no effect on this one.
            textRevealAnimator.RevealText();
            skippedTextAnimation = false;
            confirmed = false;
        }

        /// <summary>
        /// Confirm and hide this popup.
        /// </summary>
        public void SelectConfirm()
        {
            if (!isInitialized)
                Init();

            // The sound plays on every call, including the press that only finishes the reveal.
            AudioController.Play(onConfirmAudio, 1, false, AudioController.MixerGroup.UI);

            // skip if still animating and haven't checked yet
            if (!skippedTextAnimation && textRevealAnimator.IsAnimating)
            {
                // This press shows all the text and returns without confirming.
                textRevealAnimator.RevealTextInstantly();
                skippedTextAnimation = true;
                return;
            }

            confirmed = true;
            // OnConfirm starts with an empty handler, so it can be invoked without a null check.
            OnConfirm();
        }

        void UpdateInput()
        {
            GameInputListener inputListener = GameController.ActiveInputListener;

            // The second argument is true only for the keyboard-and-mouse scheme, and it picks
            // which platform sprite is used for the "UIConfirm" action.
            inputIcon.sprite = inputListener.GetPlatformSpriteForInputAction("UIConfirm", inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);

            // The clickable button appears only with keyboard and mouse. The controller icon
            // container is always shown.
            mouseInputButton.gameObject.SetActive(inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);
            controllerInputContainer.SetActive(true);
        }

        /// <summary>
        /// Only selection is handled. Deselecting the button afterwards resets it, so a later click
        /// selects it again.
        /// </summary>
        void OnMouseInputButtonSelected(NavigableButton button, bool selected)
        {
            if (selected)
            {
                SelectConfirm();
                button.Select(false);
            }
        }
    }
}
