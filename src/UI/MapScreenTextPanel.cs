/*
 * Sets two text lines and hides the object for any string that is null or empty, so a single-line
 * message shows no blank second line.
 */
using UnityEngine;
using TMPro;

namespace Peltetix.SRRW.UI
{
    public class MapScreenTextPanel : AnimatingPanel
    {
        [Header("Map Screen Text Panel")]
        [SerializeField] private TextMeshProUGUI primaryText;
        [SerializeField] private TextMeshProUGUI secondaryText;

        public void SetText(string primaryText, string secondaryText)
        {
            // Initialises lazily, so SetText can be called before the panel has been shown.
            if(!isInitialized)
            {
                Init();
            }
            this.primaryText.text = primaryText;
            this.secondaryText.text = secondaryText;

            this.primaryText.gameObject.SetActive(!string.IsNullOrEmpty(primaryText));
            this.secondaryText.gameObject.SetActive(!string.IsNullOrEmpty(secondaryText));
        }
    }
}
