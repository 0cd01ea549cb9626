/*
 * Shows a detailed card for one adversary: portrait, name, rank, bio, unit class, stat bars and a
 * list of traits filtered by the selected category button. SetAdversary only stores the adversary
 * and squad. UpdateView then fills the basic info and the trait list, and a change of selected
 * category button refreshes just the trait list. Trait rows are clones of a hidden template, kept
 * in traitCells and reused by hiding them all before each rebuild.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class AdversaryInfoPanel : AnimatingPanel
    {
        [Header("Adversary Info Panel")]
        [SerializeField] private AdversaryUnitPortrait unitPortrait = null;
        [SerializeField] private TextMeshProUGUI unitNameText = null;
        [SerializeField] private TextMeshProUGUI unitDescription = null;
        [SerializeField] private TextMeshProUGUI unitRankText = null;
        [SerializeField] private TextMeshProUGUI unitClassText = null;
        [SerializeField] private UnitStatBars unitStats = null;

        [Header("Traits")]
        [SerializeField] private NavigableButtonGroup buttonGroup = null;
        [SerializeField] private NavigableButton strengthCategoryButton = null;
        [SerializeField] private NavigableButton immunityCategoryButton = null;
        [SerializeField] private NavigableButton eliteCategoryButton = null;
        [SerializeField] private NavigableButton weaknessCategoryButton = null;
        [SerializeField] private BasicInfoCell traitCellTemplate = null;

        [Header("Mouse")]
        [SerializeField] private NavigableButton mouseCloseButton = null;

        

        /// <summary>
        /// Clones of traitCellTemplate, created on demand; the template itself is never in this
        /// list.
        /// </summary>
        private List<BasicInfoCell> traitCells = new List<BasicInfoCell>();

        /// <summary>
        /// Scratch list rebuilt by each UpdateTraits call.
        /// </summary>
        private List<Trait> traitsToShow = new List<Trait>();

        /// <summary>
        /// Trait category IDs, used both to fetch the category button labels and to match
        /// TraitData.category.
        /// </summary>
        string strengthTraitID = "advStrength";
        string immuneTraitID = "advImmune";
        string eliteTraitID = "advElite";
        string weaknessTraitID = "advWeakness";


        public IAdversary Adversary { get; private set; }
        public Squad AdversarySquad { get; private set;}


        public NavigableButtonGroup ButtonGroup
        {
            get
            {
                return buttonGroup;
            }
        }

        public NavigableButton MouseCloseButton
        {
            get
            {
                return mouseCloseButton;
            }
        }


        protected override void Init()
        {
            // The template is hidden at once so it never shows as an empty row; only its clones
            // display traits.
            traitCellTemplate.SetVisible(false, 0);
            buttonGroup.OnFirstSelectedButtonChanged += ButtonGroup_OnFirstSelectedButtonChanged;

            strengthCategoryButton.SetText(Game.GetTraitString(strengthTraitID));
            immunityCategoryButton.SetText(Game.GetTraitString(immuneTraitID));
            eliteCategoryButton.SetText(Game.GetTraitString(eliteTraitID));
            weaknessCategoryButton.SetText(Game.GetTraitString(weaknessTraitID));

            base.Init();
        }

        /// <summary>
        /// Does not refresh the view; call UpdateView afterwards.
        /// </summary>
        public void SetAdversary(IAdversary adversary, Squad adversarySquad)
        {
            if (!isInitialized)
            {
                Init();
            }

            Adversary = adversary;

            // With no squad given, the adversary's current squad is looked up; a null adversary
            // leaves AdversarySquad null too.
            if (adversarySquad == null)
            {
                AdversarySquad = Adversary?.GetCurrentSquad(true);
            }
            else
            {
                AdversarySquad = adversarySquad;
            }
        }

        public void UpdateView()
        {
            if(!isInitialized)
            {
                Init();
            }

            UpdateBasicInfo();
            UpdateTraits();
        }

        private void UpdateBasicInfo()
        {
            if(!isInitialized)
            {
                Init();
            }

            // With no adversary set, the basic fields keep whatever they showed before.
            if(Adversary == null)
            {
                return;
            }

            unitPortrait.SetPortrait(Adversary, AdversarySquad);

            unitNameText.text = Adversary.FullName;
            unitRankText.text = Adversary.Rank.Name;
            unitDescription.text = Adversary.Bio;

            var unitClass = Game.GetUnitClassData(Adversary.AdversaryData.unitClass);
            // If the class data is not found, the class text is left unchanged.
            if(unitClass != null)
            {
                unitClassText.text = unitClass.GetLocalizedName(Game);
            }
            
            unitStats.SetUnit(AdversarySquad.AdversaryUnit);
            unitStats.UpdateView();
            unitStats.ShowText(UnitStatsList.TextMode.RemainingAndMax);
        }

        private void UpdateTraits()
        {
            traitsToShow.Clear();
            // Every row is hidden first, instantly, so the pool can hand the rows out again for
            // this rebuild.
            EnableAllTraitCells(false);

            if (AdversarySquad?.AdversaryUnit == null)
            {
                return;
            }

            // The category comes from the first selected button in the order strength, immunity,
            // elite, weakness; with none selected no rows are shown.
            string category = string.Empty;

            if(strengthCategoryButton.IsSelected)
            {
                category = strengthTraitID;
            }
            else if(immunityCategoryButton.IsSelected)
            {
                category = immuneTraitID;
            }
            else if(eliteCategoryButton.IsSelected)
            {
                category = eliteTraitID;
            }
            else if(weaknessCategoryButton.IsSelected)
            {
                category = weaknessTraitID;
            }

            if(string.IsNullOrEmpty(category))
            {
                return;
            }

            foreach (UnitTrait t in AdversarySquad.AdversaryUnit.Traits)
            {
                TraitData data = t.Trait.TraitData;

                // Hidden traits are skipped, and a trait is listed only when its category equals
                // the selected ID exactly.
                if (!data.hidden && data.category.Equals(category))
                {
                    traitsToShow.Add(t.Trait);
                }
            }

            foreach(Trait t in traitsToShow)
            {
                BasicInfoCell cell = GetPooledTraitCell();
                TraitCategoryData categoryData = Game.GetTraitCategoryData(t.TraitData.category);
                // A category with no data gets a null icon name and a null colour.
                cell.SetView(t.Name, t.Description, GameController.UIAtlasController.GetTraitSprite(categoryData != null ? categoryData.icon : null), categoryData != null ? categoryData.colour : null);
                cell.SetVisible(true);
            }

            // The elite tab also lists the squad's own visible traits, drawn in white after the
            // unit traits.
            if (eliteCategoryButton.IsSelected)
            {
                foreach (SquadTrait t in AdversarySquad.SquadTraits)
                {
                    SquadTraitData data = t.SquadTraitData;

                    if (!data.hidden)
                    {
                        BasicInfoCell cell = GetPooledTraitCell();
                        cell.SetView(t.Name, t.Description, GameController.UIAtlasController.GetTraitSprite(data.icon), "#FFFFFF");
                        cell.SetVisible(true);
                    }
                }
            }
        }

        private void EnableAllTraitCells(bool doEnable)
        {
            foreach (BasicInfoCell cell in traitCells)
            {
                cell.SetVisible(doEnable, 0);
            }
        }

        /// <summary>
        /// Returns the first row that is not visible, else clones the template under the same
        /// parent. The row comes back still hidden, so the caller must show it before asking again,
        /// or it gets the same row twice.
        /// </summary>
        private BasicInfoCell GetPooledTraitCell()
        {
            foreach (BasicInfoCell cell in traitCells)
            {
                if (!cell.IsVisible)
                {
                    return cell;
                }
            }

            BasicInfoCell newCell = Instantiate(traitCellTemplate, traitCellTemplate.transform.parent);
            traitCells.Add(newCell);

            return newCell;
        }

        private void ButtonGroup_OnFirstSelectedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton oldSelection, NavigableButton newSelection)
        {
            // A null new selection leaves the current list as it is.
            if(newSelection != null)
            {
                UpdateTraits();
            }
        }
    }
}
