/*
 * Start-game prompt panel that hides its activation animation on init and keeps its two input
 * icons matched to the current input scheme of a GameInputListener, hiding them for keyboard and
 * mouse.
 */
using static Peltetix.SRRW.UI.ControllerSupport;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class StartGamePromptPanel : AnimatingPanel
    {
        [Header("Start Game Prompt")]

        [SerializeField]
        private AnimatingPanel startGamePanel;

        [SerializeField]
        private Image inputIcon;

        [SerializeField]
        private NavigableButton mouseButton;

        [SerializeField]
        private GameObject promptActivatedAnimation;

        [SerializeField]
        private Image promptActivatedAnimationInputIcon;

        [SerializeField]
        private AudioClip audioStartGame;

        private GameInputListener inputListener;

        private string actionName;

        public NavigableButton MouseButton => mouseButton;
        public AnimatingPanel StartGamePanel => startGamePanel;
        public GameObject PromptActivatedAnimation => promptActivatedAnimation;
        public AudioClip AudioStartGame => audioStartGame;

        protected override void Init()
        {
            // The activation animation is hidden before the base initialisation runs.
            promptActivatedAnimation.SetActive(false);

            base.Init();
        }

        public void SetInputListener(GameInputListener inputListener, string actionName)
        {
            // This may be called before the panel has initialised, so Init runs first.
            if (isInitialized == false) Init();

            // Unsubscribing from the previous listener first means repeated calls add no duplicate
            // handler and an old listener stops driving the icons; passing null just detaches.
            if (this.inputListener != null) this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;

            this.inputListener = inputListener;

            this.actionName = actionName;

            if (this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;

                // Called once right away so the icons match the current scheme without waiting for
                // a change.
                OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
            }
        }

        private void OnInputSchemeChanged(GameInputScheme inputScheme)
        {
            // Both icons get the same sprite for actionName and are shown only for schemes other
            // than KeyboardMouse.
            inputIcon.sprite = inputListener.GetPlatformSpriteForInputAction(actionName, true);
            inputIcon.gameObject.SetActive(inputScheme != GameInputScheme.KeyboardMouse);

            promptActivatedAnimationInputIcon.sprite = inputListener.GetPlatformSpriteForInputAction(actionName, true);
            promptActivatedAnimationInputIcon.gameObject.SetActive(inputScheme != GameInputScheme.KeyboardMouse);
        }
    }
}
