/*
 * Displays a name, a description and up to two tinted icons in one panel, and re-raises its
 * button's highlight and select events with the cell itself as sender. Each public setter first
 * runs Init when the panel reports it is not yet initialized, so callers can configure a cell
 * before it has been set up. The SetView overloads all go through the same private setters and
 * reset any part they are not given, so a reused cell does not keep data from its earlier use.
 * Every widget reference is optional, and a missing one is skipped.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class BasicInfoCell : AnimatingPanel
    {
        /// <summary>
        /// Both events start with an empty handler, so they can be invoked below without a null
        /// check even when nobody has subscribed.
        /// </summary>
        public event Action<BasicInfoCell, bool> OnHighlighted = (a, b) => { };
        public event Action<BasicInfoCell, bool> OnSelected = (a, b) => { };

        [Header("Basic Info Cell")]
        [SerializeField]
        private TextMeshProUGUI nameText;

        [SerializeField]
        private TextMeshProUGUI descriptionText;

        [SerializeField]
        private Image icon;

        [SerializeField]
        private Image icon2;

        [Space(8)]
        [SerializeField]
        private NavigableButton button;

        /// <summary>
        /// Hooks the optional button before handing off to the base initialization; without a
        /// button the cell still shows data but never raises either event.
        /// </summary>
        protected override void Init()
        {
            if (button != null)
            {
                button.OnHighlighted += Button_OnHighlighted;
                button.OnSelected += Button_OnSelected;
            }

            base.Init();
        }

        /// <summary>
        /// Shows only the name; the description and both icons are cleared and hidden.
        /// </summary>
        public void SetView(string name)
        {
            if (!isInitialized)
            {
                Init();
            }

            SetNameText(name);
            SetDescriptionText(string.Empty);
            SetIcon(null, null);
            SetIcon2(null, null);
        }

        public void SetView(string name, string description)
        {
            if (!isInitialized)
            {
                Init();
            }

            SetNameText(name);
            SetDescriptionText(description);
            SetIcon(null, null);
            SetIcon2(null, null);
        }

        /// <summary>
        /// The colour is an HTML colour string handed to ColorUtility, such as "#FF8800"; the
        /// second icon is cleared.
        /// </summary>
        public void SetView(string name, string description, Sprite icon, string iconHtmlColour = "#FFFFFF")
        {
            if (!isInitialized)
            {
                Init();
            }

            SetNameText(name);
            SetDescriptionText(description);
            SetIcon(icon, iconHtmlColour);
            SetIcon2(null, null);
        }

        public void SetView(string name, string description, Sprite icon, Sprite icon2, string iconHtmlColour = "#FFFFFF", string icon2HtmlColour = "#FFFFFF")
        {
            if (!isInitialized)
            {
                Init();
            }

            SetNameText(name);
            SetDescriptionText(description);
            SetIcon(icon, iconHtmlColour);
            SetIcon2(icon2, icon2HtmlColour);
        }

        public void SetNameColour(Color colour)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (nameText != null)
            {
                nameText.color = colour;
            }
        }

        public void SetDescriptionColour(Color colour)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (descriptionText != null)
            {
                descriptionText.color = colour;
            }
        }

        /// <summary>
        /// Null or empty text hides the label object entirely rather than leaving a blank line.
        /// </summary>
        private void SetNameText(string text)
        {
            if (nameText != null)
            {
                nameText.text = text;
                nameText.gameObject.SetActive(!string.IsNullOrEmpty(text));
            }
        }

        private void SetDescriptionText(string text)
        {
            if (descriptionText != null)
            {
                descriptionText.text = text;
                descriptionText.gameObject.SetActive(!string.IsNullOrEmpty(text));
            }
        }

        /// <summary>
        /// A null sprite hides the icon object; the tint is parsed from the HTML string and applied
        /// even while the icon is hidden.
        /// </summary>
        private void SetIcon(Sprite icon, string iconHtmlColour = "#FFFFFF")
        {
            if (this.icon != null)
            {
                this.icon.sprite = icon;
                this.icon.gameObject.SetActive(icon != null);
                Color iconColour = Color.white;
                ColorUtility.TryParseHtmlString(iconHtmlColour, out iconColour);
                this.icon.color = iconColour;
            }
        }

        private void SetIcon2(Sprite icon, string iconHtmlColour = "#FFFFFF")
        {
            if (icon2 != null)
            {
                icon2.sprite = icon;
                icon2.gameObject.SetActive(icon != null);
                Color iconColour = Color.white;
                ColorUtility.TryParseHtmlString(iconHtmlColour, out iconColour);
                icon2.color = iconColour;
            }
        }

        /// <summary>
        /// Forwards the button's state to this cell's listeners, replacing the button with the cell
        /// as sender so subscribers know which entry changed.
        /// </summary>
        private void Button_OnHighlighted(NavigableButton button, bool isHighlighted)
        {
            this.OnHighlighted(this, isHighlighted);
        }

        private void Button_OnSelected(NavigableButton button, bool isSelected)
        {
            this.OnSelected(this, isSelected);
        }
    }
}
