/*
 * Shows one trait as a navigable button whose icon sprite and tint come from the trait's category
 * data. UpdateView resolves the category and styles the icon. Highlighting is passed on to a
 * controller set through SetController, and selecting the cell does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A trait cell shown in the combat HUD.
    /// </summary>
    public class CombatHUDTraitCell : NavigableButton
    {
        // Properties

        // -------------------------------------------------------------------------------
        
        public Engine.Trait Trait { get; private set; }
        public Data.TraitCategoryData TraitCategory { get; private set; }

        // Fields

        // -------------------------------------------------------------------------------

        [Header("HUD Trait Cell")]
        [SerializeField] private Image categoryIcon;

        private ICombatHUDTraitCellController controller;

        // Public Methods

        // -------------------------------------------------------------------------------
        
        public void SetController(ICombatHUDTraitCellController controller)
        {
            // Either SetController or UpdateView may be called first, so both run Init when it has
            // not run yet.
            if (!isInitialized)
            {
                Init();
            }

            this.controller = controller;
        }

        public void UpdateView(Engine.Trait trait)
        {
            if (!isInitialized)
            {
                Init();
            }

            Trait = trait;
            // The category is looked up from the trait's data; when none is found, the icon keeps
            // whatever sprite and colour it had before.
            TraitCategory = Game.GetTraitCategoryData(Trait.TraitData.category);

            if (TraitCategory != null)
            {
                categoryIcon.sprite = GameController.UIAtlasController.GetTraitSprite(TraitCategory.icon);

                Color traitCategoryColour = Color.white;
                ColorUtility.TryParseHtmlString(TraitCategory.colour, out traitCategoryColour);

                categoryIcon.color = traitCategoryColour;
            }
        }

        // Highlighting

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);

            // The base highlight always runs, but the controller is told only when one has been
            // set and the cell is highlightable.
            if (controller != null && IsHighlightable)
            {
                controller.HighlightTraitCell(this, doHighlight);
            }
        }
        
        // Interactable

        public override void Select(bool doSelect)
        {
            
        }
    }
}
