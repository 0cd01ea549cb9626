using System;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Popup with a title, a message and one or two buttons. The chosen button's label is passed to
    /// the callback, then the matching option event fires.
    /// </summary>
    public class SimpleDialogPopup : FadeAndScalePanel
    {
        [SerializeField]
        private TextMeshProUGUI titleText;
        [SerializeField]
        private TextMeshProUGUI messageText;

        [SerializeField]
        private NavigableButton leftButton;
        [SerializeField]
        private TextMeshProUGUI leftButtonText;

        [SerializeField]
        private NavigableButton rightButton;
        [SerializeField]
        private TextMeshProUGUI rightButtonText;

        [SerializeField]
        private NavigableButtonGroup buttonGroup;

        public bool HideSelfOnSelectionMade { get; set; } = true;

        private Action<string> callback;

        /// <summary>
        /// Empty delegates let these events be invoked without a null check.
        /// </summary>
        public event Action OnOption1Selected = () => { };
        public event Action OnOption2Selected = () => { };

        public NavigableButtonGroup ButtonGroup
        {
            get
            {
                return this.buttonGroup;
            }
        }

        protected override void Init()
        {
            // Every Init call adds these handlers again, so running Init twice would fire each
            // selection twice.
            this.leftButton.OnSelected += this.OnLeftButtonSelected;
            this.rightButton.OnSelected += this.OnRightButtonSelected;

            base.Init();
        }

        /// <summary>
        /// Configure the popup to display a certain message. Display the button defined in <see cref="leftButton"/>.
        /// </summary>
        /// <param name="title">The title displayed on the top of the popup.</param>
        /// <param name="message">The message text displayed in the center.</param>
        /// <param name="leftButton">The text displayed on the shown button.</param>
        /// <param name="callback">Called when the player selects this dialog, passing the string defined in <paramref name="leftButton"/>.</param>
        public void ConfigureAndShow(string title, string message, string leftButton, Action<string> callback)
        {
            this.ConfigureAndShow(title, message, leftButton, null, callback);
        }

        /// <summary>
        /// Configure the popup to display a certain message. Display the buttons defined in <see cref="leftButton"/> and <see cref="rightButton"/>.
        /// </summary>
        /// <param name="title">The title displayed on the top of the popup.</param>
        /// <param name="message">The message text displayed in the center.</param>
        /// <param name="leftButton">The text displayed on 'yes' button.</param>
        /// <param name="rightButton">The text displayed on 'no' button. If an empty string is provided, the button gets hidden.</param>
        /// <param name="callback">Called when the player selects this dialog, Passing the string defined in <paramref name="leftButton"/> or <paramref name="rightButton"/>.</param>
        public void ConfigureAndShow(string title, string message, string leftButton, string rightButton, Action<string> callback = null)
        {
            // Each show replaces the callback, so the previous dialog's callback is dropped.
            this.callback = callback;

            this.titleText.text = title;
            this.messageText.text = message;

            this.leftButtonText.text = leftButton;
            this.rightButtonText.text = rightButton;
            // A null or empty right label hides the right button. The single-button overload
            // passes null to get this.
            this.rightButton.gameObject.SetActive(!string.IsNullOrEmpty(rightButton));

            this.SetVisible(true, 0.3f);
        }

        public void SetMessageText(string message)
        {
            this.messageText.text = message;
        }

        public void SelectLeftButton()
        {
            // The label text decides, not the button's active state, so an empty label blocks
            // selection.
            if (!string.IsNullOrEmpty(this.leftButtonText.text))
            {
                this.leftButton.Select(true);
            }
        }

        public void SelectRightButton()
        {
            if (!string.IsNullOrEmpty(this.rightButtonText.text))
            {
                this.rightButton.Select(true);
            }
        }

        public void HighlightLeftButton()
        {
            if (!string.IsNullOrEmpty(this.leftButtonText.text))
            {
                this.leftButton.Highlight(true);
            }
        }

        public void HighlightRightButton()
        {
            if (!string.IsNullOrEmpty(this.rightButtonText.text))
            {
                this.rightButton.Highlight(true);
            }
        }

        private void OnLeftButtonSelected(NavigableButton button, bool wasSelected)
        {
            // Calls with wasSelected false do nothing.
            if (wasSelected)
            {
                // The callback receives the button's label text, not an index, so callers tell
                // choices apart by the strings they passed in. Two identical labels cannot be told
                // apart.
                if (this.callback != null) this.callback(this.leftButtonText.text);

                if (this.HideSelfOnSelectionMade)
                {
                    // This hide runs after the callback, so a callback that shows the popup again
                    // is still hidden here while HideSelfOnSelectionMade is true.
                    this.SetVisible(false, 0.2f);
                }

                this.OnOption1Selected();
            }
        }

        private void OnRightButtonSelected(NavigableButton button, bool wasSelected)
        {
            if (wasSelected)
            {
                if (this.callback != null) this.callback(this.rightButtonText.text);

                if (this.HideSelfOnSelectionMade)
                {
                    this.SetVisible(false, 0.2f);
                }

                this.OnOption2Selected();
            }
        }
    }
}
