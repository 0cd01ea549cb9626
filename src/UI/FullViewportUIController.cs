/*
 * Shows or hides the letterbox overlay. It loads the background sprite from Resources when enabled
 * and clears the sprite when disabled, so the hidden image holds no sprite.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class FullViewportUIController : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private Image letterboxImage;


        public void EnableLetterboxUI(bool doEnable)
        {
            root.SetActive(doEnable);
            if (doEnable)
            {
                letterboxImage.sprite = Resources.Load<Sprite>("letterbox_bg");
            }
            else
            {
                letterboxImage.sprite = null;
            }
        }
    }
}
