/*
 * Renders an equipment item's details: name, description, required level, quality, picture and
 * slot icon. It also shows either the power modifiers the item applies to one given unit or, when
 * no unit is given, the player units whose slots fit it. EquipmentDetailsView.UpdateView stores
 * its arguments in fields and then refreshes each section from those fields. Child cells are
 * cloned from hidden templates under the same parent, kept in lists and reused, so each refresh
 * first hides every cell and then fills the first ones it needs. Potential-unit cells in turn show
 * category icons for the unit powers that the item's modifiers match by tag.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{

    /// <summary>
    /// Shows one power as a category-coloured badge, its name and an optional plus or minus marker;
    /// passing a null power hides the whole object.
    /// </summary>
    public class EquipmentDetailsModifierCellPowerCell : GameMonoBehaviour
    {
        [SerializeField]
        private Image powerCategoryImageBG = null;
        [SerializeField]
        private Image powerCategoryImage = null;
        [SerializeField]
        private TextMeshProUGUI powerName = null;
        [SerializeField]
        private GameObject plusImage = null;
        [SerializeField]
        private GameObject minusImage = null;

        private Power power = null;
        private SideImage sideImage = SideImage.None;

        /// <summary>
        /// Chooses which marker is shown beside the power name; None hides both markers.
        /// </summary>
        public enum SideImage
        {
            None,
            PlusImage,
            MinusImage
        }

        /// <summary>
        /// The arguments are cached before the null check because the helper methods read the
        /// fields, not parameters; the object is activated before its parts are refreshed.
        /// </summary>
        public void UpdateView(Power power, SideImage sideImage = SideImage.None)
        {
            this.power = power;
            this.sideImage = sideImage;

            if (power == null)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                UpdatePowerIcon();
                UpdatePowerName();
                UpdateSideImage();
            }
        }

        private void UpdatePowerIcon()
        {
            // Returns early when no power is set or an image reference is unassigned, which leaves
            // the previous colour and sprite in place.
            if (power == null || powerCategoryImageBG == null || powerCategoryImage == null)
            {
                return;
            }

            PowerCategoryData categoryData = power.Category;
            // The category colour is an HTML-style string parsed by Unity; a string that fails to
            // parse falls back to black rather than keeping the last power's colour.
            if (ColorUtility.TryParseHtmlString(categoryData.colour, out Color categoryColor))
            {
                powerCategoryImageBG.color = categoryColor;
            }
            else
            {
                powerCategoryImageBG.color = Color.black;
            }

            // A missing sprite disables the icon image so a stale sprite from a previous power is
            // not shown.
            Sprite categorySprite = GameController.UIAtlasController.GetPowerCategorySprite(categoryData.sprite);
            if (categorySprite != null)
            {
                powerCategoryImage.sprite = categorySprite;
                powerCategoryImage.enabled = true;
            }
            else
            {
                powerCategoryImage.enabled = false;
            }
        }

        private void UpdatePowerName()
        {
            if (power == null || powerName == null)
            {
                return;
            }

            powerName.text = power.Name;
        }

        private void UpdateSideImage()
        {
            // Both markers are set on every call, so switching from PlusImage to MinusImage also
            // turns the plus off; None hides both.
            plusImage.SetActive(sideImage == SideImage.PlusImage);
            minusImage.SetActive(sideImage == SideImage.MinusImage);
        }
    }

    /// <summary>
    /// Shows one player unit's portrait followed by category icons for those of the unit's powers
    /// that the given equipment's modifiers would affect; it initialises itself lazily on the first
    /// UpdateView.
    /// </summary>
    public class EquipmentDetailsPotentialUnitCell : MonoBehaviour
    {
        [SerializeField]
        private UnitPortrait unitPortrait = null;
        [SerializeField]
        private EquipmentDetailsPotentialUnitCellPowerCell powerIconTemplate = null;

        private bool isInitialized = false;
        private List<EquipmentDetailsPotentialUnitCellPowerCell> powerIconCells = null;

        private Unit unit = null;
        private Equipment equipment = null;

        /// <summary>
        /// Hides the template so it never appears as an icon itself; it serves only as the source
        /// for clones.
        /// </summary>
        private void Init()
        {
            powerIconCells = new List<EquipmentDetailsPotentialUnitCellPowerCell>();

            powerIconTemplate.gameObject.SetActive(false);
            isInitialized = true;
        }

        /// <summary>
        /// Equipment may be null, in which case only the portrait is shown and every power icon
        /// stays hidden.
        /// </summary>
        public void UpdateView(Unit unit, Equipment equipment = null)
        {
            if (!isInitialized)
            {
                Init();
            }
            this.unit = unit;
            this.equipment = equipment;
            if (unit == null)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                UpdatePortrait();
                UpdatePowerIcons();
            }
        }

        private void UpdatePortrait()
        {
            if (unitPortrait == null)
            {
                return;
            }

            if (unit != null)
            {
                unitPortrait.SetPortrait(unit, null);
                unitPortrait.gameObject.SetActive(true);
            }
            else
            {
                unitPortrait.gameObject.SetActive(false);
            }
        }

        private void UpdatePowerIcons()
        {
            // Every existing icon is hidden first; cells beyond the new count stay hidden, so the
            // list only grows and cells are never destroyed.
            for (int i = 0, n = powerIconCells.Count; i < n; i++)
            {
                powerIconCells[i].UpdateView(null);
            }

            if (equipment == null || unit == null)
            {
                return;
            }

            // Collects each unit power whose tags are a superset of some modifier's tags, across
            // all traits; a power matched by two modifiers is added twice and so gets two icons.
            // For example, a modifier tagged {fire} matches a power tagged {fire, ranged} but not
            // one tagged {ranged}.
            List<UnitPower> affectedPowers = new List<UnitPower>();
            foreach (Trait trait in equipment.Traits)
            {
                foreach (PowerModifier modifier in trait.PowerModifiers)
                {
                    for (int i = 0, n = unit.Powers.Count; i < n; i++)
                    {
                        if (unit.Powers[i].Tags.IsSupersetOf(modifier.ModifierData.tags))
                        {
                            affectedPowers.Add(unit.Powers[i]);
                        }
                    }
                }
            }

            // Only the shortfall is created: with 3 cells and 5 affected powers, 2 are cloned;
            // with 5 cells and 3 powers, none are, and the last 2 remain hidden.
            int additionalPowerIconCawsNeeded = affectedPowers.Count - powerIconCells.Count;
            for (int i = 0; i < additionalPowerIconCawsNeeded; i++)
            {
                CreatePowerIcon();
            }

            for (int i = 0, n = affectedPowers.Count; i < n; i++)
            {
                powerIconCells[i].UpdateView(affectedPowers[i].Power);
            }
        }

        private void CreatePowerIcon()
        {
            // Clones under the template's parent, then hides the clone until UpdatePowerIcons
            // assigns it a power.
            EquipmentDetailsPotentialUnitCellPowerCell powerIconCell = Instantiate(powerIconTemplate, powerIconTemplate.transform.parent);
            powerIconCell.UpdateView(null);

            powerIconCells.Add(powerIconCell);
        }
    }

    /// <summary>
    /// Icon-only variant of the power cell: it shows just the category badge, with the same colour
    /// and sprite fallbacks, and hides itself when given null.
    /// </summary>
    public class EquipmentDetailsPotentialUnitCellPowerCell : GameMonoBehaviour
    {
        [SerializeField]
        private Image powerCategoryImageBG = null;
        [SerializeField]
        private Image powerCategoryImage = null;

        private Power power;

        public void UpdateView(Power power)
        {
            this.power = power;

            if (power == null)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                UpdatePowerIcon();
            }
        }

        private void UpdatePowerIcon()
        {
            if (power == null || powerCategoryImageBG == null || powerCategoryImage == null)
            {
                return;
            }

            PowerCategoryData categoryData = power.Category;
            if (ColorUtility.TryParseHtmlString(categoryData.colour, out Color categoryColor))
            {
                powerCategoryImageBG.color = categoryColor;
            }
            else
            {
                powerCategoryImageBG.color = Color.black;
            }

            Sprite categorySprite = GameController.UIAtlasController.GetPowerCategorySprite(categoryData.sprite);
            if (categorySprite != null)
            {
                powerCategoryImage.sprite = categorySprite;
                powerCategoryImage.enabled = true;
            }
            else
            {
                powerCategoryImage.enabled = false;
            }
        }
    }

    /// <summary>
    /// Main details panel; which sections fill depends on whether a unit is passed to UpdateView.
    /// </summary>
    public class EquipmentDetailsView : GameMonoBehaviour
    {
        /// <summary>
        /// Null after UpdateView(null), which also deactivates the panel.
        /// </summary>
        public Equipment Equipment { get; private set; }

        [SerializeField]
        private TextMeshProUGUI equipmentNameText = null;
        [SerializeField]
        private Image equipmentImage = null;
        [SerializeField]
        private TextMeshProUGUI requiredLevelText = null;
        [SerializeField]
        private TextMeshProUGUI qualityNameText = null;
        [SerializeField]
        private Image slotTypeImage = null;
        [SerializeField]
        private Image slotTypeHighlightImage = null;
        [SerializeField]
        private Image slotTypeAltHighlightImage = null;
        [SerializeField]
        private TextMeshProUGUI equipmentDescriptionText = null;
        [SerializeField]
        private EquipmentDetailsModifierCell modifierCellTemplate = null;
        [SerializeField]
        private EquipmentDetailsPotentialUnitCell potentialUnitCellTemplate = null;

        private bool isInitialized = false;
        private List<EquipmentDetailsModifierCell> modifierCells = null;
        private List<EquipmentDetailsPotentialUnitCell> potentialUnitCells = null;

        /// <summary>
        /// The unit the equipment is judged against; when it is null, the panel lists potential
        /// units instead of modifiers.
        /// </summary>
        private Unit unit = null;
        /// <summary>
        /// Passed through unchanged to each modifier cell.
        /// </summary>
        private bool isSubtracted = false;
        /// <summary>
        /// Selects which of the two highlight images is enabled behind the slot icon.
        /// </summary>
        private bool useAltSlotHighlight = false;

        /// <summary>
        /// The potential-unit template is hidden because its UpdateView deactivates it on a null
        /// unit; the modifier template receives the same null update.
        /// </summary>
        private void Init()
        {
            modifierCells = new List<EquipmentDetailsModifierCell>();
            potentialUnitCells = new List<EquipmentDetailsPotentialUnitCell>();

            modifierCellTemplate.UpdateView(null, null);
            potentialUnitCellTemplate.UpdateView(null, null);
            isInitialized = true;
        }

        /// <summary>
        /// All four arguments are stored before any refresh, since the private Update methods read
        /// fields; a null equipment deactivates the panel without touching its sections.
        /// </summary>
        public void UpdateView(Equipment equipment, Unit unit = null, bool isSubtracted = false, bool useAltSlotHighlight = false)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.Equipment = equipment;
            this.unit = unit;
            this.isSubtracted = isSubtracted;
            this.useAltSlotHighlight = useAltSlotHighlight;

            if (equipment == null)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                UpdateEquipmentText();
                UpdateEquipmentLevel();
                UpdateEquipmentQuality();
                UpdateEquipmentImage();
                UpdateSlotTypeImage();
                UpdatePowerModifiers();
                UpdatePotentialUnits();
            }
        }

        /// <summary>
        /// Turns the required-level text red when the level is too low and white otherwise, using
        /// the unit's EquipmentLevel or, for a null unit, the squad's maximum equipment level.
        /// Example: with required level 5, a unit at 4 gives red and a unit at 5 gives white.
        /// </summary>
        public void UpdateLevelRequirement(Unit unit)
        {
            if (Equipment != null)
            {
                requiredLevelText.color = unit != null ?
                    unit.EquipmentLevel < Equipment.EquipmentData.requiredLevel ? Color.red : Color.white :
                    Game.PlayerSquad.CalculateMaximumEquipmentLevel() < Equipment.EquipmentData.requiredLevel ? Color.red : Color.white;
            }
        }

        private void UpdateEquipmentText()
        {
            if (Equipment == null)
            {
                equipmentNameText.enabled = false;
                equipmentDescriptionText.enabled = false;
            }
            else
            {
                equipmentNameText.text = Equipment.Name;
                equipmentDescriptionText.text = Equipment.Description;
                equipmentNameText.enabled = true;
                equipmentDescriptionText.enabled = true;
            }
        }

        private void UpdateEquipmentLevel()
        {
            if (Equipment == null)
            {
                requiredLevelText.enabled = false;
            }
            else
            {
                // The UI string is used as a format string whose placeholder receives the required
                // level.
                requiredLevelText.text = string.Format(Game.GetUIString("equipmentInfoPanelEquipmentLevel"), Equipment.EquipmentData.requiredLevel);
                // Null is passed here, so this colour reflects the squad maximum even when
                // UpdateView was given a unit; UpdateLevelRequirement is public so a specific unit
                // can be checked afterwards.
                UpdateLevelRequirement(null);
                requiredLevelText.enabled = true;
            }
        }

        private void UpdateEquipmentQuality()
        {
            if (Equipment == null)
            {
                qualityNameText.enabled = false;
            }
            else
            {
                qualityNameText.text = Equipment.QualityName;
                qualityNameText.color = Equipment.QualityColor;
                qualityNameText.enabled = true;
            }
        }

        private void UpdateEquipmentImage()
        {
            if (Equipment == null)
            {
                equipmentImage.enabled = false;
            }
            else
            {
                // A missing sprite disables the image rather than showing a stale one.
                Sprite equipmentSprite = GameController.UIAtlasController.GetEquipmentSprite(Equipment.EquipmentData.sprite);
                if (equipmentSprite != null)
                {
                    equipmentImage.sprite = equipmentSprite;
                    equipmentImage.enabled = true;
                }
                else
                {
                    equipmentImage.enabled = false;
                }
            }
        }

        private void UpdateSlotTypeImage()
        {
            // The early return on success skips the hiding at the end, so a null equipment or a
            // missing slot sprite hides the icon and both highlights. On success the icon takes
            // the quality colour and exactly one highlight is enabled.
            if (Equipment != null)
            {
                Sprite slotTypeSprite = GameController.UIAtlasController.GetEquipmentSlotSprite(Equipment.RequiredEquipmentSlot.sprite);
                if (slotTypeSprite != null)
                {
                    slotTypeImage.sprite = slotTypeSprite;
                    slotTypeImage.color = Equipment.QualityColor;
                    slotTypeImage.enabled = true;
                    slotTypeHighlightImage.enabled = !useAltSlotHighlight;
                    slotTypeAltHighlightImage.enabled = useAltSlotHighlight;
                    return;
                }
            }

            slotTypeImage.enabled = false;
            slotTypeHighlightImage.enabled = false;
            slotTypeAltHighlightImage.enabled = false;
        }

        private void UpdatePowerModifiers()
        {
            // Every cell is hidden first so that cells left over from equipment with more
            // modifiers stay hidden.
            for (int i = 0, n = modifierCells.Count; i < n; i++)
            {
                modifierCells[i].UpdateView(null);
            }

            // Modifiers are listed only for a given unit whose slots accept this equipment; in
            // every other case all cells stay hidden.
            if (Equipment != null && unit != null)
            {
                if (unit.HasRequiredSlotType(Equipment))
                {
                    int index = 0;
                    foreach (Trait trait in Equipment.Traits)
                    {
                        foreach (PowerModifier modifier in trait.PowerModifiers)
                        {
                            // Cells are added one at a time as the running index passes the end of
                            // the list, so each modifier across all traits gets its own cell, in
                            // trait order.
                            if (index >= modifierCells.Count)
                            {
                                CreateModifierCell();
                            }

                            modifierCells[index].UpdateView(modifier, unit, isSubtracted);

                            index++;
                        }
                    }
                }
            }
        }

        private void CreateModifierCell()
        {
            // The clone is hidden at once, the same as those from the other Create methods.
            EquipmentDetailsModifierCell cell = Instantiate(modifierCellTemplate, modifierCellTemplate.transform.parent);
            cell.UpdateView(null);

            modifierCells.Add(cell);
        }

        private void UpdatePotentialUnits()
        {
            for (int i = 0, n = potentialUnitCells.Count; i < n; i++)
            {
                potentialUnitCells[i].UpdateView(null);
            }

            // Runs only when no unit was given, so it never fills alongside the modifier list; a
            // fresh Unit is generated from every player unit data on each refresh and kept if it
            // has the required slot type.
            if (Equipment != null && unit == null)
            {
                List<UnitData> playerUnitDatas = Game.GetPlayerUnitList();
                List<Unit> potentialUnits = new List<Unit>();
                for (int i = 0, n = playerUnitDatas.Count; i < n; i++)
                {
                    Unit potentialUnit = Game.GenerateUnit(playerUnitDatas[i]);
                    if (potentialUnit.HasRequiredSlotType(Equipment))
                    {
                        potentialUnits.Add(potentialUnit);
                    }
                }

                // Same shortfall rule as the power icons: cells are only added, never removed.
                int additionalPotentialUnitCellsNeeded = potentialUnits.Count - potentialUnitCells.Count;
                for (int i = 0; i < additionalPotentialUnitCellsNeeded; i++)
                {
                    CreatePotentialUnitCell();
                }

                for (int i = 0, n = potentialUnits.Count; i < n; i++)
                {
                    // The equipment is passed so each cell can show which of that unit's powers it
                    // would modify.
                    potentialUnitCells[i].UpdateView(potentialUnits[i], Equipment);
                }
            }
        }

        private void CreatePotentialUnitCell()
        {
            EquipmentDetailsPotentialUnitCell cell = Instantiate(potentialUnitCellTemplate, potentialUnitCellTemplate.transform.parent);
            cell.UpdateView(null);
            potentialUnitCells.Add(cell);
        }
    }
}
