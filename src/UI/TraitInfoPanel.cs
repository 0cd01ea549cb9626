/*
 * Fills an animating panel with a trait's name, description and category icon. UpdateView
 * initialises the panel lazily, hides it for a null trait, and otherwise shows it and fills each
 * part. The icon's sprite and tint come from the category data looked up for the trait, and
 * UpdatePosition aligns the root with a target transform.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class TraitInfoPanel : AnimatingPanel
    {
        [SerializeField] RectTransform root;
        [SerializeField] private TextMeshProUGUI traitName;
        [SerializeField] private TextMeshProUGUI traitDescription;
        [SerializeField] private Image icon;

        private Trait trait;

        /// <summary>
        /// The trait is stored before the null check, so the helpers see a cleared trait after a
        /// null call.
        /// </summary>
        public void UpdateView(Trait trait)
        {
            if (!isInitialized)
                Init();

            this.trait = trait;

            if (trait == null)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);

            UpdateName();
            UpdateDescription();
            UpdateIcon();
        }

        public void UpdatePosition(RectTransform target)
        {
            root.MatchPosition(target);
        }
        
        private void UpdateName()
        {
            if (trait == null || traitName == null)
                return;

            traitName.text = trait.Name;
        }

        private void UpdateDescription()
        {
            if (trait == null || traitDescription == null)
                return;

            traitDescription.text = trait.Description;
        }

        /// <summary>
        /// If no category data is found, the icon keeps whatever sprite and colour it already had.
        /// </summary>
        private void UpdateIcon()
        {
            if (trait == null || icon == null)
                return;

            TraitCategoryData traitCategoryData = Game.GetTraitCategoryData(trait.TraitData.category);

            if (traitCategoryData != null)
            {
                icon.sprite = GameController.UIAtlasController.GetTraitSprite(traitCategoryData.icon);

                // White is the starting value for the colour that is parsed from the category's
                // HTML colour string and applied to the icon.
                Color color = Color.white;
                ColorUtility.TryParseHtmlString(traitCategoryData.colour, out color);
                icon.color = color;
            }
        }
    }
}
