/*
 * Shows a power's name and category icon, with the category's colour behind the icon. UpdateView
 * stores the power and then refreshes, and a null power leaves the old display untouched.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class CombatEnablesPowerCell : AnimatingPanel
    {
        public Power Power { get; private set; }

        [Header("Enables Power Cell")]
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private Image categoryImage;
        [SerializeField] private Image categoryImageBG;

        public void UpdateView(Power power)
        {
            if (!isInitialized)
            {
                Init();
            }

            Power = power;
            UpdatePowerNameAndCategory();
        }

        private void UpdatePowerNameAndCategory()
        {
            if (Power == null)
            {
                return;
            }

            nameText.text = Power.Name;
            categoryImage.sprite = GameController.UIAtlasController.GetPowerCategorySprite(Power.Category.sprite);

            // The category colour is parsed as an HTML colour string, and black is used if it
            // cannot be parsed.
            if (ColorUtility.TryParseHtmlString(Power.Category.colour, out Color colour))
            {
                categoryImageBG.color = colour;
            }
            else
            {
                categoryImageBG.color = Color.black;
            }
        }
    }
}
