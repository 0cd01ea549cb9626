/*
 * Holds one hint of the button info bar, storing the action it stands for and showing its label
 * and sprite.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class ButtonInfoBarCell : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI buttonText;

        [SerializeField]
        private Image buttonImage;

        private string actionName;
        private string displayText;
        private Sprite sprite;

        public string ActionName { get { return actionName; } }
        public string DisplayText { get { return displayText; } }

        /// <summary>
        /// An empty or null action name hides the whole cell, which is how the bar frees a cell for
        /// reuse. Otherwise the label is hidden only for null text, so an empty string still shows
        /// an empty label, and the image is hidden when there is no sprite.
        /// </summary>
        public void UpdateView(string actionName, string displayText = null, Sprite sprite = null)
        {
            this.actionName = actionName;
            this.displayText = displayText;
            this.sprite = sprite;

            if (string.IsNullOrEmpty(actionName))
            {
                this.gameObject.SetActive(false);
                return;
            }

            this.gameObject.SetActive(true);

            this.buttonText.text = displayText;
            this.buttonText.gameObject.SetActive(displayText != null);

            this.buttonImage.sprite = sprite;
            this.buttonImage.gameObject.SetActive(sprite != null);
        }
    }
}
