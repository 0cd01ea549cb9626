/*
 * Icon-only button that shows either a trait or a unit power; each SetView overload stores its
 * argument and clears the other property. A trait is drawn as its category sprite tinted by the
 * category colour, with the background hidden. A power is drawn as a white category sprite over a
 * background tinted by the category colour. For combo powers, the linked unit's portrait is also
 * shown.
 */
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class PowerOrTraitIconOnlyButton : NavigableButton
    {
        #region PROPERTIES
        public Peltetix.SRRW.Engine.Trait Trait { get; private set; }
        public Peltetix.SRRW.Engine.UnitPower Power { get; private set; }
        #endregion


        #region FIELDS
        [Header("Power Or Trait Cell")]
        [SerializeField] private Image icon;
        [SerializeField] private Image iconBG;

        [SerializeField] private GameObject comboPowerRoot;
        [SerializeField] private UnitPortrait comboOtherUnitPortrait;
        #endregion


        #region API
        public void SetView(Peltetix.SRRW.Engine.Trait trait)
        {
            if(!isInitialized) Init();

            Trait = trait;
            Power = null;

            if(Trait != null)
            {
                // If no category data is found, the icon keeps the sprite and colour from the
                // previous view.
                Peltetix.SRRW.Data.TraitCategoryData categoryData = Game.GetTraitCategoryData(Trait.TraitData.category);

                if(categoryData != null)
                {
                    icon.sprite = GameController.UIAtlasController.GetTraitSprite(categoryData.icon);

                    Color convertedColour = Color.white;
                    ColorUtility.TryParseHtmlString(categoryData.colour, out convertedColour);
                    icon.color = convertedColour;
                }

                iconBG.color = Color.white;
                iconBG.gameObject.SetActive(false);
            }

            // Trait views never show the combo portrait.
            comboPowerRoot.SetActive(false);
        }

        public void SetView(Peltetix.SRRW.Engine.UnitPower power)
        {
            if(!isInitialized) Init();

            Trait = null;
            Power = power;

            // With a null power, only the two properties change; the previous icon, background and
            // combo state remain.
            if(Power != null)
            {
                icon.sprite = GameController.UIAtlasController.GetPowerCategorySprite(Power.Power.Category.sprite);
                icon.color = Color.white;

                iconBG.gameObject.SetActive(true);

                Color catColour = Color.white;
                // A category colour string that cannot be parsed gives a black background.
                if(ColorUtility.TryParseHtmlString(Power.Power.Category.colour, out catColour))
                {
                    iconBG.color = catColour;
                }
                else
                {
                    iconBG.color = Color.black;
                }

                if(Power.IsComboPower)
                {
                    // The null-conditional yields null when no combo link is found, which hides
                    // the combo portrait instead of throwing.
                    Peltetix.SRRW.Engine.Unit link = Power.FindComboLink()?.Unit;
                    if(link != null)
                    {
                        comboOtherUnitPortrait.SetPortrait(link);
                        comboPowerRoot.SetActive(true);
                    }
                    else
                    {
                        comboPowerRoot.SetActive(false);
                    }
                }
                else
                {
                    comboPowerRoot.SetActive(false);
                }
            }
        }
        #endregion
    }
}
