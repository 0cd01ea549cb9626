/*
 * Shows the active mission's title and description in a panel that opens and closes by resizing
 * through a RectTransformSizeAnimator. Navigation and confirm input are forwarded from outside to
 * the button group. Focus moves to the default button only after the open animation finishes.
 * Selecting the dismiss button calls Hide. IsShowing turns true as soon as Show is called and
 * turns false only when the close animation reaches zero size.
 */
using Peltetix.SRRW.Graphics;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapMissionIntroController : GameMonoBehaviour
    {
        [SerializeField] private RectTransformSizeAnimator rectAnimator;
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI descriptionText;

        [SerializeField] private NavigableButtonGroup buttonGroup;
        [SerializeField] private NavigableButton dismissButton;
        public bool IsShowing { get; private set; }

        /// <summary>
        /// Show and Hide both initialise lazily, so the animator and dismiss handlers are hooked up
        /// exactly once whichever method is called first.
        /// </summary>
        private bool isInitialized;

        public void Show()
        {
            if(!isInitialized)
            {
                Init();
            }
            gameObject.SetActive(true);
            IsShowing = true;
            // Both texts read Game.ActiveMission, so a mission must be active before Show is
            // called.
            titleText.text = Game.ActiveMission.Name;
            descriptionText.text = Game.ActiveMission.Description;
            rectAnimator.Open();
        }

        public void Hide()
        {
            if(!isInitialized)
            {
                Init();
            }
            // IsShowing stays true here. It is cleared only when the close animation completes.
            rectAnimator.Close();
        }

        public void OnDirectionalInput(Vector2 direction)
        {
            buttonGroup.NavigateTowards(direction);
        }

        public void OnConfirmButtonPressed()
        {
            buttonGroup.SelectHighlightedButton();
        }

        protected virtual void Init()
        {
            rectAnimator.Initialize();
            rectAnimator.OnCompleteAnimateToDefaultSize += OnCompleteAnimateToDefaultSize;
            rectAnimator.OnCompleteAnimateToSizeZero += OnCompleteAnimateToSizeZero;
            dismissButton.OnSelected += OnDismissSelected;
            isInitialized = true;
        }

        protected virtual void OnCompleteAnimateToDefaultSize()
        {
            // Waiting for the open animation to finish keeps focus off the buttons until they are
            // full size.
            buttonGroup.NavigateToDefaultButton();
        }

        protected virtual void OnCompleteAnimateToSizeZero()
        {
            IsShowing = false;
        }

        private void OnDismissSelected(NavigableButton button, bool selected)
        {
            if(selected)
            {
                Hide();
            }
        }
    }
}
