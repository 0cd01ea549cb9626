/*
 * Fills one option cell for a combo: the combo power's name, a background tinted from its category
 * colour, and the category icon from the UI atlas.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class CamaraderieUnlockPanelOptionCell : NavigableButton
    {
        public Combo Combo { get; private set; }

        #region Unlock Panel View Variables
        [Header("Unlock Option")]
        [SerializeField]
        private TextMeshProUGUI powerNameText;
        [SerializeField]
        private Image powerCategoryImage;
        [SerializeField]
        private Image powerCategoryImageBG;
        #endregion

        public void Configure(Combo combo)
        {
            if(!isInitialized)
            {
                Init();
            }

            // A null combo is stored and the method returns early, leaving the previous name and
            // images on screen.
            Combo = combo;

            if(Combo == null)
            {
                return;
            }
            
            powerNameText.text = Combo.ComboPower.Name;

            var power = combo.ComboPower;

            var powerCategoryData = power.Category;

            // TryParseHtmlString accepts forms such as #RRGGBB or named colours; anything it
            // cannot parse falls back to black.
            if(ColorUtility.TryParseHtmlString(powerCategoryData.colour, out Color color))
            {
                powerCategoryImageBG.color = color;
            }
            else
            {
                powerCategoryImageBG.color = Color.black;
            }

            Sprite sprite = GameController.UIAtlasController.GetPowerCategorySprite(powerCategoryData.sprite);
            // A missing sprite disables the image instead of keeping the previous icon.
            if(sprite != null)
            {
                powerCategoryImage.sprite = sprite;
                powerCategoryImage.enabled = true;
            }
            else
            {
                powerCategoryImage.enabled = false;
            }
        }
    }
}
