/*
 * One row in the level-up lists, showing either a trait or a power with its name, description and
 * category icon. Each SetView overload sets its own property and clears the other, so at most one
 * of Trait and Power is set. Traits hide the icon background and tint the icon itself. Powers show
 * the background tinted with the category colour.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class GameMenuUnitLevelUpNewPowerAndTraitCell : AnimatingPanel
    {
        //--------------------------------------------------------------------------
        // INSPECTOR PROPERTIES 
        [Header("New Power And Trait Cell")]
        [SerializeField] private TextMeshProUGUI nameText = default;
        [SerializeField] private TextMeshProUGUI descriptionText = default;
        [SerializeField] private Image icon = default;
        [SerializeField] private Image iconBG = default;

        //--------------------------------------------------------------------------
        // PUBLIC PROPERTIES
        public Trait Trait { get; private set; }
        public Power Power { get; private set; }

        //--------------------------------------------------------------------------
        // PUBLIC METHODS
        public void SetView(Trait trait)
        {
            if (!isInitialized)
            {
                Init();
            }

            // A null argument still clears both properties, but it leaves the texts and icon from
            // the previous call in place.
            Trait = trait;
            Power = null;

            if (Trait != null)
            {
                nameText.text = Trait.Name;
                descriptionText.text = Trait.Description;

                Data.TraitCategoryData category = Game.GetTraitCategoryData(Trait.TraitData.category);
                // With no category data, the icon keeps its previous sprite and colour.
                if (category != null)
                {
                    icon.sprite = GameController.UIAtlasController.GetTraitSprite(category.icon);
                    Color color = Color.white;
                    ColorUtility.TryParseHtmlString(category.colour, out color);
                    icon.color = color;

                }

                // Traits never show the icon background. Only the power overload turns it on.
                iconBG.gameObject.SetActive(false);
            }
        }

        public void SetView(Power power)
        {
            if (!isInitialized)
            {
                Init();
            }

            Trait = null;
            Power = power;

            if (Power != null)
            {
                nameText.text = Power.Name;
                descriptionText.text = Power.Description;

                icon.sprite = GameController.UIAtlasController.GetPowerCategorySprite(Power.Category.sprite);

                iconBG.gameObject.SetActive(true);
                // An unparsable category colour string falls back to a black background.
                if (ColorUtility.TryParseHtmlString(Power.Category.colour, out Color colour))
                {
                    iconBG.color = colour;
                }
                else
                {
                    iconBG.color = Color.black;
                }
            }
        }
    }
}
