/*
 * Drives an animated panel for one equipment item: name, quality, description, an equipment cell,
 * trait cells, and effect descriptions revealed through a view-effects button. Callers set the
 * equipment and optionally a reference unit, then call UpdateView, which rebuilds every section
 * from those properties; the setters alone redraw nothing. Trait and modified-power cells are
 * cloned from hidden templates and reused by searching for a hidden one. Effect cells come from an
 * ObjectPool that is cleared and refilled on each refresh. Pointer enter and exit events keep a
 * hover flag.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
    public class EquipmentInfoPanel : AnimatingPanel, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Equipment Info Panel")]
        [SerializeField]
        private TMPro.TextMeshProUGUI equipmentNameText = null;
        [SerializeField]
        private TMPro.TextMeshProUGUI qualityNameText = null;
        [SerializeField]
        private TMPro.TextMeshProUGUI equipmentDescriptionText = null;
        [SerializeField]
        private EquipmentCell equipmentCell = null;
        [SerializeField]
        private BasicInfoCell traitCellTemplate = null;
        [SerializeField]
        private GameObject modifiedPowersRoot = null;
        [SerializeField]
        private GameMenuUnitLevelUpNewPowerAndTraitCell modifiedPowerCellTemplate = null;
        [SerializeField]
        private NavigableScrollRect scrollRect = null;

        [Header("Effects")]
        [SerializeField]
        private AnimatingPanel effectPanelRoot = null;
        [SerializeField]
        private ObjectPool effectPanelPool = null;
        [SerializeField]
        private NavigableButton viewEffectsButton = null;

        /// <summary>
        /// Set once ConfigureViewEffectsButton runs; until then the button stays hidden even when
        /// effects exist.
        /// </summary>
        private bool isViewEffectButtonConfigured;

        public Equipment Equipment { get; private set; }
        public Unit ReferenceUnit { get; private set; }

        private List<GameMenuUnitLevelUpNewPowerAndTraitCell> modifiedPowerCells = new List<GameMenuUnitLevelUpNewPowerAndTraitCell>();
        private List<BasicInfoCell> traitCells = new List<BasicInfoCell>();
        private List<UnitPower> affectedPowers = new List<UnitPower>();

        public NavigableScrollRect ScrollRect => scrollRect;

        private bool isHoveredByMouse;

        /// <summary>
        /// True if a pointer is currently hovering over this panel.
        /// </summary>
        public bool IsHoveredByMouse
        {
            // Reading the value while the panel is hidden also clears the stored flag, so a true
            // value from before the panel was hidden is not reported.
            get
            {
                if (!IsVisible)
                {
                    isHoveredByMouse = false;
                }
                return isHoveredByMouse;
            }
        }

        /// <summary>
        /// Hides both templates and the effect root with zero duration so they never animate,
        /// before the base class finishes initialising.
        /// </summary>
        protected override void Init()
        {
            modifiedPowerCellTemplate.SetVisible(false, 0f);
            traitCellTemplate.SetVisible(false, 0f);
            effectPanelRoot.SetVisible(false, 0f);
            base.Init();
        }

        /// <summary>
        /// Only stores the value; UpdateView must be called to redraw.
        /// </summary>
        public void SetEquipment(Equipment equipment)
        {
            if (!isInitialized)
            {
                Init();
            }

            Equipment = equipment;
        }

        public void SetReferenceUnit(Unit referenceUnit)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Only stores the value, like SetEquipment.
            ReferenceUnit = referenceUnit;
        }

        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            UpdateEquipmentText();
            UpdateEquipmentCell();
            UpdateTraits();
            UpdatePowerModifierAffectedPowers();
            UpdateEffectPanels();
        }

        public void ConfigureViewEffectsButton(GameInputListener inputListener, string action)
        {
            viewEffectsButton.ConfigureInputIcon(inputListener, action);
            isViewEffectButtonConfigured = true;
        }

        public void ShowEffectPanels(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            // The effect root appears only when requested and the pool holds at least one effect
            // cell from the last UpdateView, so asking to show an empty list keeps it hidden.
            effectPanelRoot.SetVisible(doShow && effectPanelPool.ObtainedCount > 0);
        }

        private void UpdateEquipmentText()
        {
            if (Equipment == null)
            {
                equipmentNameText.enabled = false;
                equipmentDescriptionText.enabled = false;
                qualityNameText.enabled = false;
            }
            else
            {
                equipmentNameText.text = Equipment.Name;
                equipmentDescriptionText.text = Equipment.Description;
                qualityNameText.text = Equipment.QualityName;
                qualityNameText.color = Equipment.QualityColor;
                equipmentNameText.enabled = true;
                equipmentDescriptionText.enabled = true;
                qualityNameText.enabled = true;
            }
        }

        private void UpdateEquipmentCell()
        {
            equipmentCell.ShowEquipment(Equipment);
        }

        private void UpdateTraits()
        {
            // Hides every cell instantly so GetPooledDescriptionCell can hand them out again.
            for (int i = 0, n = traitCells.Count; i < n; i++)
            {
                traitCells[i].SetVisible(false, 0f);
            }

            if (Equipment != null)
            {
                foreach (Trait trait in Equipment.Traits)
                {
                    // A trait whose name and description are both empty gets no cell.
                    if (!string.IsNullOrEmpty(trait.Name) || !string.IsNullOrEmpty(trait.Description))
                    {
                        BasicInfoCell descriptionCell = GetPooledDescriptionCell();
                        // The cell is made visible at once so the next GetPooledDescriptionCell
                        // call, which picks the first hidden cell, does not return this same one.
                        descriptionCell.SetVisible(true);
                        // The null-conditional accesses pass a null icon and colour when no
                        // category data is found.
                        TraitCategoryData category = Game.GetTraitCategoryData(trait.TraitData.category);
                        descriptionCell.SetView(
                            trait.Name,
                            trait.Description,
                            GameController.UIAtlasController.GetTraitSprite(category?.icon),
                            category?.colour);
                    }
                }
            }
        }

        /// <summary>
        /// Hides every modified-power cell and their root object, leaving this section empty.
        /// </summary>
        private void UpdatePowerModifierAffectedPowers()
        {
            for (int i = 0, n = modifiedPowerCells.Count; i < n; i++)
            {
                modifiedPowerCells[i].SetVisible(false, 0f);
            }
            modifiedPowersRoot.SetActive(false);
        }

        private void UpdateEffectPanels()
        {
            // The pool is cleared and then refilled from the current equipment; the visibility
            // checks in this method and in ShowEffectPanels read its ObtainedCount.
            effectPanelPool.Clear<CombatEffectDescriptionCell>();
            if (Equipment != null)
            {
                foreach (Trait trait in Equipment.Traits)
                {
                    // Only traits flagged displayableEffect contribute; for each of their
                    // modifiers, added and critical effects are both listed, skipping unknown ids
                    // and hidden effects. Example: a modifier with two added effects, one hidden,
                    // plus one critical effect yields two cells.
                    if (trait.TraitData.displayableEffect)
                    {
                        foreach (PowerModifier modifier in trait.PowerModifiers)
                        {
                            foreach (string effectId in modifier.ModifierData.addEffects)
                            {
                                Effect effect = Game.GetEffect(effectId);
                                if (effect != null && !effect.EffectData.hidden)
                                {
                                    CombatEffectDescriptionCell content = effectPanelPool.Obtain<CombatEffectDescriptionCell>();
                                    content.SetEffect(effect, CombatEffectDescriptionCell.EffectType.Default);
                                    content.UpdateView();
                                }
                            }

                            foreach (string effectId in modifier.ModifierData.addCriticalEffects)
                            {
                                Effect effect = Game.GetEffect(effectId);
                                if (effect != null && !effect.EffectData.hidden)
                                {
                                    CombatEffectDescriptionCell content = effectPanelPool.Obtain<CombatEffectDescriptionCell>();
                                    content.SetEffect(effect, CombatEffectDescriptionCell.EffectType.Critical);
                                    content.UpdateView();
                                }
                            }
                        }
                    }
                }
            }
            // The button shows only when it has been configured and at least one effect cell was
            // obtained.
            viewEffectsButton.SetVisible(isViewEffectButtonConfigured && effectPanelPool.ObtainedCount > 0);
        }

        /// <summary>
        /// Returns the first hidden trait cell, or clones a new hidden one under the template's
        /// parent; the caller must make it visible before asking again.
        /// </summary>
        private BasicInfoCell GetPooledDescriptionCell()
        {
            foreach (BasicInfoCell cell in traitCells)
            {
                if (!cell.IsVisible)
                {
                    return cell;
                }
            }

            BasicInfoCell descriptionCell = Instantiate(traitCellTemplate, traitCellTemplate.transform.parent);
            descriptionCell.SetVisible(false, 0f);
            traitCells.Add(descriptionCell);
            return descriptionCell;
        }

        /// <summary>
        /// Same reuse rule as GetPooledDescriptionCell, applied to modified-power cells.
        /// </summary>
        private GameMenuUnitLevelUpNewPowerAndTraitCell GetPooledModifiedPowerCell()
        {
            foreach (GameMenuUnitLevelUpNewPowerAndTraitCell cell in modifiedPowerCells)
            {
                if (!cell.IsVisible)
                {
                    return cell;
                }
            }

            GameMenuUnitLevelUpNewPowerAndTraitCell modifiedPowerCell = 
                Instantiate(modifiedPowerCellTemplate, modifiedPowerCellTemplate.transform.parent);

            modifiedPowerCell.SetVisible(false, 0f);
            modifiedPowerCells.Add(modifiedPowerCell);
            return modifiedPowerCell;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Paired with OnPointerExit; IsHoveredByMouse also clears this flag while the panel is
            // hidden.
            isHoveredByMouse = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isHoveredByMouse = false;
        }
    }

}
