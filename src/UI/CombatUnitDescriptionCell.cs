/*
 * Displays one combat unit's name, class, level, stat bars, visible traits and effect categories,
 * plus a popup listing trait details and active effects. SetUnit stores the unit, and UpdateView
 * then rebuilds every section from it, reusing cells cloned from hidden templates and growing
 * those lists when needed. The popup is filled from whichever trait cells are currently visible,
 * so it reflects the last UpdateView. ConfigureInputIcon has to run before UpdateView, because the
 * prompt icon reads the input listener. Selection and highlight callbacks from the mouse button
 * and child cells are re-raised as events for outside controllers.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    using static ControllerSupport;

    public class CombatUnitDescriptionCell : AnimatingPanel, 
        ICombatHUDTraitCellController, ICombatHUDBuffCellController
    {
        #region Data

        [Header("Unit Description Cell")]
        [SerializeField] private TextMeshProUGUI unitNameText = default;
        [SerializeField] private TextMeshProUGUI unitClassNameText = default;
        [SerializeField] private TextMeshProUGUI unitLevelText = default;
        [SerializeField] private GameObject noActionQueuedIndicator = default;

		[Header("Traits")]
		[SerializeField] private GameObject traitRoot = default;
        [SerializeField] private CombatHUDTraitCell traitCellTemplate = default;
        /// <summary>
        /// Grows to the largest number of effect categories ever shown. Surplus cells are hidden,
        /// not destroyed.
        /// </summary>
        private List<CombatHUDBuffCell> effectCells = new List<CombatHUDBuffCell>();
        /// <summary>
        /// Grows to the largest number of visible traits ever shown. Cells beyond the current count
        /// stay hidden, and the popup skips them.
        /// </summary>
        private List<CombatHUDTraitCell> traitCells = new List<CombatHUDTraitCell>();

		[Header("Effects")]
		[SerializeField] private GameObject effectRoot = default;
        [SerializeField] private CombatHUDBuffCell effectBuffCellTemplate = default;

        [Header("Trait and Effect Popup")]
        [SerializeField] private AnimatingPanel traitAndEffectPopupRoot = default;
        [SerializeField] private GameObject traitPopupRoot = default;
        [SerializeField] private GameObject effectPopupRoot = default;
        [SerializeField] private ObjectPool traitPanelPool = default;
        [SerializeField] private CombatEffectPanel effectPanel = default;
		[SerializeField] private Image showPopupInputIcon = default;
		[SerializeField] private NavigableScrollRect traitEffectPopupScrollRect = default;
        [SerializeField] private RectTransform traitAndEffectTooltipPosition = default;
        
		[Header("Stats")]
        [SerializeField] private UnitStatBars statBars = default;

		[Header("Mouse")]
        [SerializeField] private NavigableButton inspectEffectsTraitsMouseButton = default;


		/// <summary>
		/// Empty default handlers let these three events be raised without null checks.
		/// </summary>
		public event Action<bool> OnInspectEffectsTraitsMouseButtonSelected = (isSelected) => { };
		public event Action<CombatHUDTraitCell, bool> OnTraitCellHighlighted = (cell, isHighlighted) => { };
        public event Action<CombatHUDBuffCell, bool> OnEffectCellHighlighted = (cell, isHighlighted) => { };


        /// <summary>
        /// Assigned by ConfigureInputIcon. UpdateView dereferences it without a check, so it must
        /// be set before the first UpdateView.
        /// </summary>
        private GameInputListener inputListener;
        private string inspectTraitsAndEffectsAction;

        public CombatUnit Unit { get; private set; }

        public RectTransform TraitAndEffectTooltipPosition => traitAndEffectTooltipPosition;
        
        #endregion

        #region Lifecycle

        /// <summary>
        /// Hides both templates so they serve only as clone sources, empties the pooled popup rows,
        /// and hides the popup with zero duration. It then subscribes to the mouse button before
        /// handing off to the base initialization.
        /// </summary>
        protected override void Init()
        {
			traitCellTemplate.SetVisible(false);
			effectBuffCellTemplate.SetVisible(false);
            traitPanelPool.Clear<BasicInfoCell>();
            traitAndEffectPopupRoot.SetVisible(false, 0f);

			inspectEffectsTraitsMouseButton.OnSelected += InspectEffectsTraitsMouseButton_OnSelected;

			base.Init();
        }

        /// <summary>
        /// Closing the popup on disable also deselects the mouse button, so neither stays open
        /// while the cell is hidden.
        /// </summary>
        private void OnDisable()
        {
            ShowTraitAndEffectPopup(false);
        }

        #endregion

        #region Public

        public void SetUnit(CombatUnit unit)
        {
            if (!isInitialized) { Init(); }

            Unit = unit;
        }

        public void UpdateView()
        {
            if (!isInitialized) { Init(); }
            // With no unit set, the view is left as it was.
            if (Unit == null) { return; }

            UpdateBasicInfo();
            UpdateStats();
            UpdateTraits();
            UpdateEffects();
            UpdateInspectTraitsAndEffectsIcon();
        }

        public void ShowNoQueuedPower(bool doShow)
        {
            if (!isInitialized) { Init(); }

            // The indicator stays hidden while the unit is executing, even when asked to show.
            // Unit must already be set, because its state is read here.
            noActionQueuedIndicator.SetActive(doShow && Unit.State != CombatUnit.UnitState.Executing);
        }

        public void ShowText(UnitStatsList.TextMode textMode)
        {
            if (!isInitialized) { Init(); }

            statBars?.ShowText(textMode);
        }

        public bool IsATraitOrEffectShowing()
        {
            // Uses activeSelf, so the answer follows what UpdateTraits and UpdateEffects last
            // decided, whatever the state of the parent objects.
            return (traitRoot.activeSelf || effectRoot.activeSelf);
        }

        public bool IsTraitAndEffectPopupShowing()
        {
            // Besides being fully visible, the popup also counts as showing while in the
            // AnimatingIn and InterruptingAnimateOut states.
            return IsATraitOrEffectShowing()
                && traitAndEffectPopupRoot.isActiveAndEnabled
                && (traitAndEffectPopupRoot.State == PanelState.Visible
                || traitAndEffectPopupRoot.State == PanelState.AnimatingIn
                || traitAndEffectPopupRoot.State == PanelState.InterruptingAnimateOut);
        }

        public void ShowTraitAndEffectPopup(bool doShow)
        {
            if (!isInitialized) { Init(); }

            traitAndEffectPopupRoot.SetVisible(doShow);

            if (doShow)
            {
                // Traits
                traitPanelPool.Clear<BasicInfoCell>();
                // The trait section appears only if at least one visible cell carries a trait. A
                // cell without a category passes a null icon name and a null colour.
                var hasShownATrait = false;
                foreach (var cell in traitCells)
                {
                    if (!cell.IsVisible || cell.Trait == null) { continue; }
                    var trait = cell.Trait;
                    var obtainedCell = traitPanelPool.Obtain<BasicInfoCell>();
                    obtainedCell.SetView(trait.Name, trait.Description,
                        GameController.UIAtlasController.GetTraitSprite(cell.TraitCategory?.icon),
                        cell.TraitCategory?.colour);
                    hasShownATrait = true;
                }
                traitPopupRoot.SetActive(hasShownATrait);

                // Effects
                effectPanel.SetVisible(false);
                effectPanel.Clear();
                // For a dead unit, the effect panel stays hidden and empty. The early return also
                // skips syncing the mouse button's selected state below.
                if (Unit.State == CombatUnit.UnitState.Dead) { return; }

                effectPanel.ShowEffects(Unit.Effects);
                // The effect panel and its root are shown only if ShowEffects ended up displaying
                // something.
                effectPanel.SetVisible(effectPanel.IsShowingEffects);
                effectPopupRoot.SetActive(effectPanel.IsShowingEffects);
            }

            // Select is called only on a mismatch, so the button already in the requested state is
            // not selected again.
            if (doShow != inspectEffectsTraitsMouseButton.IsSelected)
            {
                inspectEffectsTraitsMouseButton.Select(doShow);
            }
        }

        public void ScrollTraitAndEffectPopup(Vector2 direction)
        {
            if (!isInitialized) { Init(); }
            // Ignored unless the popup is visible.
            if (!traitAndEffectPopupRoot.IsVisible) { return; }

            traitEffectPopupScrollRect.NavigateTowards(direction);
        }

		public void ConfigureInputIcon(GameInputListener inputListener, string action)
		{
			if (!isInitialized) { Init(); }

			// Detaches from any previous listener first, so reconfiguring does not leave an old
			// listener still driving this cell.
			if (this.inputListener != null)
			{
				this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
			}
			
			inspectTraitsAndEffectsAction = action;
			this.inputListener = inputListener;

			if (this.inputListener != null)
			{
				this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
				// Applies the current scheme right away, so the icon's sprite and visibility are
				// correct before any scheme change arrives.
				OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
			}
		}

        public void SetTraitAndEffectButtonHighlight(bool doHighlight)
        {
            inspectEffectsTraitsMouseButton.Highlight(doHighlight);
        }
        
        /// <summary>
        /// Called back by child trait cells, which receive this cell through SetController, and
        /// re-raised for outside listeners; HighlightBuffCell does the same for effect cells.
        /// </summary>
        public void HighlightTraitCell(CombatHUDTraitCell cell, bool isHighlighted)
        {
            OnTraitCellHighlighted(cell, isHighlighted);
        }
        
        public void HighlightBuffCell(CombatHUDBuffCell cell, bool isHighlighted)
        {
            OnEffectCellHighlighted(cell, isHighlighted);
        }

        #endregion

        #region Private

        private void UpdateBasicInfo()
        {
            unitNameText.text = Unit.Unit.FullName;
            unitClassNameText.text = Unit.Unit.UnitClassName;
            unitLevelText.text = Unit.Unit.CurrentLevel.ToString();

            // The name line is hidden whenever the unit has no first name, even if FullName has
            // text. The class name is shown only for enemy units.
            unitNameText.gameObject.SetActive(!string.IsNullOrEmpty(Unit.Unit.FirstName));
            unitClassNameText.gameObject.SetActive(Unit.IsEnemyUnit);
        }

        private void UpdateStats()
        {
            // statBars is optional; when it is null, both calls are skipped.
            statBars?.SetUnit(Unit);
            statBars?.UpdateView();
        }

        private void UpdateTraits()
        {
			// Hide all trait cells that we're currently showing.
			for (int i = 0, iSize = traitCells.Count; i < iSize; i++)
			{
                traitCells[i].SetVisible(false);
			}

			// Get a list of all the new traits we want to show.
			var newTraitCellList = new List<Trait>();
			// Traits whose data is marked hidden are left out, so they get no cell and never reach
			// the popup.
			for (int i = 0, iSize = Unit.Unit.Traits.Count; i < iSize; i++)
			{
                if (Unit.Unit.Traits[i].Trait.TraitData.hidden) { continue; }

				newTraitCellList.Add(Unit.Unit.Traits[i].Trait);
			}

			// Make new cells if we need more than we already have.
			for (int i = 0, iSize = newTraitCellList.Count - traitCells.Count; i < iSize; i++)
			{
				// The loop bound is the shortfall, so cells are only ever added. For example, 5
				// traits with 3 cells clones 2 more; 2 traits with 3 cells clones none, and the
				// third cell stays hidden. Clones sit beside the template under its parent.
				var descriptionCell = GameObject.Instantiate(traitCellTemplate, traitCellTemplate.transform.parent);
                descriptionCell.SetController(this);
				traitCells.Add(descriptionCell);
			}

			// Show the new cells.
			for (int i = 0, iSize = newTraitCellList.Count; i < iSize; i++)
			{
				traitCells[i].gameObject.name = newTraitCellList[i].Name;
                traitCells[i].UpdateView(newTraitCellList[i]);
				traitCells[i].SetVisible(true);
			}

			traitRoot.SetActive((newTraitCellList.Count > 0));
        }

        private void UpdateEffects()
        {
			// Hide all effect cells that we're currently showing.
			for (int i = 0, iSize = effectCells.Count; i < iSize; i++)
			{
                effectCells[i].SetVisible(false);
			}

            // Dead units show no effect icons at all; their cells were already hidden above.
            if (Unit.State == CombatUnit.UnitState.Dead)
            {
                effectRoot.SetActive(false);
                return;
            }

            // Get all the effect categories of the new effects we want to show.
            var newCategoryList = new List<EffectCategoryData>();
            
            // Collapses effects into distinct categories: three effects sharing one category give
            // a single cell. Hidden effects and effects without a category are skipped, and order
            // follows first appearance.
            for (int i = 0, iSize = Unit.Unit.Effects.Count; i < iSize; i++)
			{
                var effect = Unit.Unit.Effects[i].Effect;
                if (effect.EffectData.hidden) { continue; }

				var category = effect.Category;

                if (category != null && !newCategoryList.Contains(category))
                {
                    newCategoryList.Add(category);
                }
			}

			// Make new cells if we need more than we already have.
			for (int i = 0, iSize = newCategoryList.Count - effectCells.Count; i < iSize; i++)
			{
				// Each clone is handed this cell as its controller, so its highlights come back
				// through HighlightBuffCell.
				var buffCell = GameObject.Instantiate(effectBuffCellTemplate, effectBuffCellTemplate.transform.parent);
                buffCell.Configure(this);
				effectCells.Add(buffCell);
			}
			
			// Show the new cells.
			for (int i = 0, iSize = newCategoryList.Count; i < iSize; i++)
            {
                effectCells[i].gameObject.name = newCategoryList[i].name;
				// Every category gets the same constant second argument, regardless of how many
				// effects were grouped into it; the enemy flag comes from the unit.
				effectCells[i].UpdateView(newCategoryList[i], 1, Unit.IsEnemyUnit);
				effectCells[i].SetVisible(true);
            }

			effectRoot.SetActive((newCategoryList.Count > 0));
        }

		private void UpdateInspectTraitsAndEffectsIcon()
		{
			// The prompt icon is shown only for schemes other than keyboard-and-mouse, and only
			// when there is a trait or effect to inspect.
			showPopupInputIcon.gameObject.SetActive(inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse
                && IsATraitOrEffectShowing());
		}

		#endregion

		#region Callbacks

		/// <summary>
		/// Runs on each scheme change and once from ConfigureInputIcon. It refreshes the icon's
		/// visibility and swaps its sprite to the configured action's prompt for the current
		/// scheme.
		/// </summary>
		private void OnInputSchemeChanged(GameInputScheme inputScheme)
		{
			UpdateInspectTraitsAndEffectsIcon();

			showPopupInputIcon.sprite = inputListener.GetPlatformSpriteForInputAction(inspectTraitsAndEffectsAction);
		}
		
		/// <summary>
		/// Only forwards the button's selection state; this cell does not open the popup from here.
		/// </summary>
		private void InspectEffectsTraitsMouseButton_OnSelected(NavigableButton button, bool isSelected)
		{
			OnInspectEffectsTraitsMouseButtonSelected(isSelected);
		}


		#endregion
	}
}
