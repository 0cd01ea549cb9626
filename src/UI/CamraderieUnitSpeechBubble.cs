/*
 * Speech bubble panel holding one text label; SetText runs Init first when needed, so text can be
 * set before the panel initializes.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CamraderieUnitSpeechBubble : AnimatingPanel
    {
        [Header("Speech Bubble")]
        [SerializeField]
        private TextMeshProUGUI text;

        public void SetText(string text)
        {
            if(!isInitialized)
            {
                Init();
            }

            this.text.text = text;
        }
    }
}
