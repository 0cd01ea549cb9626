/*
 * Fills a trait cell from a Trait: name, description, and an icon whose sprite and tint come from
 * category data that Game looks up by the category named in TraitData. SetTrait only stores the
 * trait, and UpdateView draws it, doing nothing while no trait is set and skipping any unassigned
 * widget.
 */
using UnityEngine;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class RosterUnitInfoTraitCell : AnimatingPanel
    {
        [Header("Unit Info Trait Cell")]
        [SerializeField] private UnityEngine.UI.Image icon;

        [SerializeField] private TextMeshProUGUI traitName;
        [SerializeField] private TextMeshProUGUI traitDescription;

        public Trait Trait { get; private set; }

        public void SetTrait(Trait trait)
        {
            if (!isInitialized) { Init();  }
            this.Trait = trait;
        }

        public void UpdateView()
        {
            if (!isInitialized) { Init(); }
            if (Trait == null) { return; }

            if (traitName != null)
            {
                traitName.text = Trait.Name;
            }

            if (traitDescription != null)
            {
                traitDescription.text = Trait.Description;
            }

            if (icon != null)
            {
                TraitCategoryData category = Game.GetTraitCategoryData(Trait.TraitData.category);
                // When the category lookup returns null, the null-conditional reads pass null on
                // to both the sprite lookup and the colour parse.
                icon.sprite = GameController.UIAtlasController.GetTraitSprite(category?.icon);

                Color colour = Color.white;
                ColorUtility.TryParseHtmlString(category?.colour, out colour);
                icon.color = colour;
            }
        }
    }
}
