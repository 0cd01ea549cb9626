/*
 * Displays an adversary level as pooled text on an animating frame, initializing the panel first
 * if needed.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class AdversaryUnitPortraitFrame : AnimatingPanel
    {
        [Header("Adversary Unit Portrait Frame")]
        [SerializeField]
        private TextMeshProUGUI levelText;

        public void SetLevel(int level)
        {
            if (!isInitialized)
            {
                Init();
            }
            levelText.text = Tools.GetPooledStringFromInt(level);
        }
    }
}
