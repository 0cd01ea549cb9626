/*
 * A world-space navigable button that adds an input glyph image and a text label. Either setter
 * runs Init first if the button has not been initialized yet.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class WorldButton : NavigableButton
    {
        [Header("World Button")]
        
        [SerializeField] 
        private Image inputImage;
        
        [SerializeField]
        private TextMeshProUGUI labelText;
        

        protected override void Init()
        {
            // The glyph starts hidden, and UpdateInputImage shows it only when given a non-null
            // sprite.
            inputImage.gameObject.SetActive(false);
            base.Init();
        }
        
        public void UpdateInputImage(Sprite sprite)
        {
            if (!isInitialized)
            {
                Init();
            }
            
            inputImage.sprite = sprite;
            inputImage.gameObject.SetActive(sprite != null);
        }

        public void UpdateLabelText(string text)
        {
            if (!isInitialized)
            {
                Init();
            }
            
            labelText.text = text;
        }
    }
}
