/*
 * Plain text reward row: a category label tinted with categoryColour, followed by a description,
 * plus an optional image.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class RebelInfluencePanelRewardCell : AnimatingPanel
    {
        #region Inspector Variables

        [Header("Rebel Influence Panel Reward Cell")]

        [SerializeField]
        private TextMeshProUGUI rewardName;

        [SerializeField]
        private Color categoryColour;

        [SerializeField]
        private Image image;
        
        [SerializeField]
        private GameObject imageRoot;

        #endregion

        #region Public Methods

        public void SetText(string categoryText, string descriptionText)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Builds TextMeshPro rich text. ToHtmlStringRGBA gives eight hex digits, so opaque
            // white with category A and description B yields <#FFFFFFFF>A:</color> B.
            rewardName.text = $"{"<#" + ColorUtility.ToHtmlStringRGBA(categoryColour) + ">"}{categoryText}:</color> {descriptionText}";
        }

        public void SetSprite(Sprite sprite)
        {
            if (!isInitialized)
            {
                Init();
            }

            image.sprite = sprite;

            // A null sprite hides the image area rather than showing an empty image.
            imageRoot.SetActive(sprite != null);
        }

        #endregion
    }
}
