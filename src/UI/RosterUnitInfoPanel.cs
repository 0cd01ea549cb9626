/*
 * Shows one roster unit's details: portrait, class, editable name, level, stat bars, class
 * description, equipment slots, skills, and a grouped list of powers and camaraderie cards.
 * Callers set the unit with SetUnit and then call UpdateView, which rebuilds the equipment, skill,
 * power and card sections from their pools; nothing redraws on its own. UpdateView runs
 * UpdateUpgradeInfoList before the power and card groups because those groups read the upgrade
 * list and the two ID sets it fills. The groups use those sets to keep entries granted by a
 * level-up out of the base group. ShowPowers swaps between the skills section and the
 * powers-and-cards section and relabels the toggle button to match.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using System.Collections.Generic;

namespace Peltetix.SRRW.UI
{
    public class RosterUnitInfoPanel : AnimatingPanel
    {
        [Header("Unit Info Panel")]
        [SerializeField] private UnitPortrait unitPortrait;
        [SerializeField] private TextMeshProUGUI classText;
        [SerializeField] private TextMeshProUGUI unitNameText;
        [SerializeField] private TextMeshProUGUI levelText;
        [SerializeField] private UnitStatBars unitStatBars;
        [SerializeField] private TextMeshProUGUI classDescriptionTitle;
        [SerializeField] private TextMeshProUGUI classDescriptionText;

        [Header("Editable Name")]
        [SerializeField] private TMP_InputField unitNameInputField;
        [SerializeField] private GameObject nameEditableIndicator;

        [Header("Equipment Slots")]
        [SerializeField] private ObjectPool equipmentSlotPool;

        [Header("Skills")]
        [SerializeField] private GameObject skillRoot;
        [SerializeField] private ObjectPool skillPool;

        [Header("Powers and Cards")]
        [SerializeField] private GameObject powersAndCardsRoot;
        [SerializeField] private ObjectPool powerGroupPool;
        [SerializeField] private ObjectPool cardGroupPool;
        [SerializeField] private NavigableButton toggleShowPowersButton;
        [SerializeField] private NavigableButtonGroup powersAndCardsButtonGroup;

        [Header("Cycle Buttons")]
        [SerializeField] private NavigableButton cyclePreviousButton;
        [SerializeField] private NavigableButton cycleNextButton;

        [Header("Unused")]
        [SerializeField] private ObjectPool powerCellPool;
        [SerializeField] private GameObject traitsSection;
        [SerializeField] private ObjectPool traitCellPool;

        /// <summary>
        /// Unit being shown; set by SetUnit and read by every Update step, each of which skips its
        /// drawing work while it is null.
        /// </summary>
        public Unit Unit { get; private set; }
        /// <summary>
        /// Holds the value from the last ShowPowers call; Init reads it to pick the toggle label,
        /// so before any ShowPowers call the label is the expand text.
        /// </summary>
        public bool IsShowingPowers { get; private set; }

        public UnitStatBars UnitStatBars { get { return unitStatBars; }    }
        public NavigableButtonGroup PowersAndCardsButtonGroup { get { return powersAndCardsButtonGroup; } }
        public TMP_InputField UnitNameInputField { get { return unitNameInputField; } }
        public NavigableButton CyclePreviousButton { get { return cyclePreviousButton; } }
        public NavigableButton CycleNextButton { get { return cycleNextButton; } }
        public NavigableButton ToggleShowPowersButton { get { return toggleShowPowersButton; } }
        
        /// <summary>
        /// One entry per level from 2 to Unit.MaximumLevel, so index i describes level i + 2;
        /// rebuilt on every UpdateView.
        /// </summary>
        private List<Unit.LevelUpgradeInfo> unitUpgradeInfoList = new List<Unit.LevelUpgradeInfo>();
        /// <summary>
        /// IDs of visible powers granted by any level-up; UpdatePowerGroups leaves these out of the
        /// base group so a power is not listed both there and under its level.
        /// </summary>
        private HashSet<string> unitUpgradePowerIDs = new HashSet<string>();
        /// <summary>
        /// IDs of non-hidden, non-quirk camaraderie cards granted by any level-up, used the same
        /// way by UpdateCardGroups.
        /// </summary>
        private HashSet<string> unitUpgradeCardIDs = new HashSet<string>();

        /// <summary>
        /// Applied to the stat bars only inside UpdateBasicUnitInfo, so a change made through
        /// SetStatBarTextMode shows up on the next UpdateView.
        /// </summary>
        private UnitStatsList.TextMode currentStatBarTextMode = UnitStatsList.TextMode.RemainingOnly;

        protected override void Init()
        {
            // Labels the toggle from IsShowingPowers before base initialisation; ShowPowers later
            // rewrites the label using the same pair of UI strings.
            toggleShowPowersButton.SetText(IsShowingPowers ? Game.GetUIString("squadSelectCollapsePowerListTitle") : Game.GetUIString("squadSelectExpandPowerListTitle"));
            base.Init();
        }

        /// <summary>
        /// Stores the unit only; the panel keeps showing the previous data until UpdateView is
        /// called.
        /// </summary>
        public void SetUnit(Unit unit)
        {
            if (!isInitialized) { Init(); }
            this.Unit = unit;
        }

        public void UpdateView()
        {
            if (!isInitialized) { Init(); }

            UpdateBasicUnitInfo();
            UpdateEquipmentSlots();
            UpdateSkills();            
            // Must run before UpdatePowerGroups and UpdateCardGroups, which read
            // unitUpgradeInfoList and the ID sets this call refills.
            UpdateUpgradeInfoList();
            UpdatePowerGroups();
            UpdateCardGroups();

            // Called after the power and card groups are rebuilt, so the refresh sees the cells
            // the pools have just handed out.
            powersAndCardsButtonGroup.RefreshButtonList();
        }

        /// <summary>
        /// Shows either the powers-and-cards section or the skills section, never both, and sets
        /// the toggle label to collapse while powers are shown and to expand otherwise.
        /// </summary>
        public void ShowPowers(bool doShow)
        {
            if (!isInitialized) { Init(); }

            powersAndCardsRoot.SetActive(doShow);
            toggleShowPowersButton.SetText(doShow ? Game.GetUIString("squadSelectCollapsePowerListTitle") : Game.GetUIString("squadSelectExpandPowerListTitle") );
            skillRoot.SetActive(!doShow);

            IsShowingPowers = doShow;
        }

        /// <summary>
        /// With doEnable true, forwards the preview values for the one stat bar named by context;
        /// with false, the other arguments are ignored and every preview is turned off.
        /// </summary>
        public void EnableStatPreview(bool doEnable, float previewCurrent, float previewMax, UnitStatBars.StatBar context)
        {
            if (!isInitialized) { Init(); }

            if (doEnable)
            {
                unitStatBars.EnablePreview(true, previewCurrent, previewMax, context);
            } else
            {
                unitStatBars.DisableAllPreviews();
            }
        }

        /// <summary>
        /// Switches the input field's interactivity and the indicator that marks the name as
        /// editable together.
        /// </summary>
        public void EnableUnitNameEditing(bool doEnable)
        {
            unitNameInputField.interactable = doEnable;
            nameEditableIndicator.SetActive(doEnable);
        }

        /// <summary>
        /// Commits the typed name: Unit.SetFullName receives the text and its return value is
        /// written back, so the field shows the name the unit ended up with. An empty field or a
        /// missing unit changes nothing.
        /// </summary>
        public void SetInputNameToUnitName()
        {
            if (this.Unit != null && !string.IsNullOrEmpty(this.unitNameInputField.text))
            {
                this.unitNameInputField.text = this.Unit.SetFullName(this.unitNameInputField.text);
            }            
        }

        /// <summary>
        /// Shows or hides both cycle buttons together.
        /// </summary>
        public void ShowCycleUnitsButtons(bool doShow)
        {
            if (!isInitialized) { Init(); }

            cycleNextButton.SetVisible(doShow);
            cyclePreviousButton.SetVisible(doShow);
        }

        public void SetStatBarTextMode(UnitStatsList.TextMode mode)
        {
            if (!isInitialized) { Init(); }

            currentStatBarTextMode = mode;
        }

        /// <summary>
        /// Fills the portrait, class, name field, level and stat bars; the class name is used both
        /// as the class text and as the description title.
        /// </summary>
        private void UpdateBasicUnitInfo()
        {
            if (Unit != null)
            {
                unitPortrait.SetPortrait(Unit, null);
                classText.text = Unit.UnitClassName;
                unitNameInputField.text = Unit.FullName;
                levelText.text = Tools.GetPooledStringFromInt(Unit.CurrentLevel);
                unitStatBars.ShowText(currentStatBarTextMode);
                unitStatBars.SetUnit(Unit);
                unitStatBars.UpdateView();
                classDescriptionTitle.text = Unit.UnitClassName;
                classDescriptionText.text = Unit.UnitClassData.GetLocalizedDescription(Game);
            }
        }

        /// <summary>
        /// Clears the pool, then takes one cell per equipment slot in the unit's order, labelled
        /// with the localised slot name, an empty description, the slot sprite and white.
        /// </summary>
        private void UpdateEquipmentSlots()
        {
            if (Unit != null)
            {
                equipmentSlotPool.Clear<BasicInfoCell>();
                foreach (EquipmentSlotData slotData in Unit.EquipmentSlots)
                {
                    BasicInfoCell slot = equipmentSlotPool.Obtain<BasicInfoCell>();
                    slot.SetView(Game.GetEquipmentString(slotData.name), string.Empty, GameController.UIAtlasController.GetEquipmentSlotSprite(slotData.sprite), "#FFFFFF");
                }
            }
        }

        /// <summary>
        /// One cell per localised skill name and grade pair from the unit data; the grade is both
        /// the cell's description and the key for its description colour.
        /// </summary>
        private void UpdateSkills()
        {
            if (Unit != null)
            {
                skillPool.Clear<BasicInfoCell>();
                foreach(UnitUISkillPair skillData in Unit.UnitData.GetLocalizedUISkillNamesAndGrades(Game))
                {
                    BasicInfoCell skillCell = skillPool.Obtain<BasicInfoCell>();
                    skillCell.SetView(skillData.name, skillData.grade);
                    skillCell.SetDescriptionColour(UIColours.GetUnitSkillColour(skillData.grade));
                }
            }
        }

        private void UpdatePowerCells()
        {
            if (Unit != null)
            {
                powerCellPool.Clear<RosterUnitInfoPowerCell>();
                foreach (UnitPower power in Unit.Powers)
                {
                    if (!power.Power.PowerData.hideFromUI)
                    {
                        RosterUnitInfoPowerCell pwrCell = powerCellPool.Obtain<RosterUnitInfoPowerCell>();
                        pwrCell.SetVisible(true);
                        pwrCell.SetUnitPower(power);
                        pwrCell.UpdateView();
                    }
                }
            }
        }

        private void UpdateTraitCells()
        {
            if (Unit != null)
            {
                traitCellPool.Clear<RosterUnitInfoTraitCell>();
                bool hasTraits = false;
                foreach (UnitTrait trait in Unit.Traits)
                {
                    if (!trait.Trait.TraitData.hidden)
                    {
                        RosterUnitInfoTraitCell traitCell = traitCellPool.Obtain<RosterUnitInfoTraitCell>();
                        traitCell.SetVisible(true);
                        traitCell.SetTrait(trait.Trait);
                        traitCell.UpdateView();
                        hasTraits = true;
                    }
                }
                traitsSection.SetActive(hasTraits);
            }
        }

        /// <summary>
        /// Collects upgrade info for levels 2 through MaximumLevel and records the IDs of the
        /// visible powers and non-hidden, non-quirk cards they grant. The collections are cleared
        /// before the null check, so a panel with no unit leaves them empty. Example: MaximumLevel
        /// 4 gives three entries, for levels 2, 3 and 4; with MaximumLevel 1 or less the loop does
        /// not run.
        /// </summary>
        private void UpdateUpgradeInfoList()
        {
            unitUpgradeInfoList.Clear();
            unitUpgradePowerIDs.Clear();
            unitUpgradeCardIDs.Clear();

            if (Unit == null) { return; }

            // NOTE: This does NOT include the initial level 1 powers and cards!
            for (int i = 2, len = Unit.MaximumLevel; i <= len; i++)
            {
                Unit.LevelUpgradeInfo levelUpgradeInfo = Unit.GetUpgradeInfoForLevel(i);
                unitUpgradeInfoList.Add(levelUpgradeInfo);

                foreach (Power power in levelUpgradeInfo.powers)
                {
                    if (!power.PowerData.hideFromUI && !unitUpgradePowerIDs.Contains(power.PowerData.id))
                    {
                        unitUpgradePowerIDs.Add(power.PowerData.id);
                    }
                }

                foreach (ICard card in levelUpgradeInfo.camaraderieCards)
                {
                    Engine.Camaraderie.CamaraderieCard camaraderieCard = card as Engine.Camaraderie.CamaraderieCard;
                    if (!card.Hidden && !card.IsQuirk && !unitUpgradeCardIDs.Contains(camaraderieCard.CamaraderieCardData.id))
                    {
                        unitUpgradeCardIDs.Add(camaraderieCard.CamaraderieCardData.id);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a first group with an empty header from the unit's own powers, leaving out hidden
        /// ones and any whose ID a level-up grants, then one headed group for each level whose
        /// upgrade info lists powers.
        /// </summary>
        private void UpdatePowerGroups()
        {
            if (Unit != null)
            {
                powerGroupPool.Clear<BasicInfoCellGroup>();

                // Base unit powers
                BasicInfoCellGroup basePowerGroup = powerGroupPool.Obtain<BasicInfoCellGroup>();
                // Each group obtained from the pool is emptied first, so it holds only the cells
                // added below.
                basePowerGroup.ClearAllCells<RosterUnitInfoPowerCell>();
                basePowerGroup.SetText(string.Empty);

                foreach (UnitPower power in Unit.Powers)
                {
                    if (!power.Power.PowerData.hideFromUI && !unitUpgradePowerIDs.Contains(power.Power.PowerData.id))
                    {
                        RosterUnitInfoPowerCell pwrCell = basePowerGroup.ObtainCell<RosterUnitInfoPowerCell>();
                        pwrCell.SetUnitPower(power);
                        pwrCell.UpdateView();
                    }
                }

                // Power upgrades
                for (int i = 0, len = unitUpgradeInfoList.Count; i < len; i++)
                {
                    Unit.LevelUpgradeInfo upgradeInfo = unitUpgradeInfoList[i];
                    if (upgradeInfo.powers.Count > 0)
                    {
                        BasicInfoCellGroup upgradeGroup = powerGroupPool.Obtain<BasicInfoCellGroup>();
                        upgradeGroup.ClearAllCells<RosterUnitInfoPowerCell>();
                        // The list index is offset by 2 to give the level: index 0 is headed as
                        // level 2, index 3 as level 5.
                        upgradeGroup.SetText(string.Format(Game.GetUIString("squadSelectLevelHeader"), i + 2));

                        foreach (Power power in upgradeInfo.powers)
                        {
                            if (!power.PowerData.hideFromUI)
                            {
                                RosterUnitInfoPowerCell pwrCell = upgradeGroup.ObtainCell<RosterUnitInfoPowerCell>();
                                // Level-up entries are plain Power objects while the cell takes a
                                // UnitPower, so one is built that pairs the power with this unit.
                                UnitPower unitPower = new UnitPower(Unit, power);
                                pwrCell.SetUnitPower(unitPower);
                                pwrCell.UpdateView();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same layout as UpdatePowerGroups for camaraderie cards: a base group of the unit's
        /// cards, skipping hidden ones, quirks and any ID a level-up grants, then one headed group
        /// for each level whose upgrade info lists cards.
        /// </summary>
        private void UpdateCardGroups()
        {
            if (Unit != null)
            {
                cardGroupPool.Clear<BasicInfoCellGroup>();

                // Base camaraderie cards
                BasicInfoCellGroup baseCardGroup = cardGroupPool.Obtain<BasicInfoCellGroup>();
                baseCardGroup.ClearAllCells<RosterUnitInfoCamaraderieCardCell>();
                baseCardGroup.SetText(string.Empty);

                foreach (Engine.Camaraderie.CamaraderieCard card in Unit.CamaraderieCards)
                {
                    ICard iCard = card;
                    if (!iCard.Hidden && !iCard.IsQuirk && !unitUpgradeCardIDs.Contains(card.CamaraderieCardData.id))
                    {
                        RosterUnitInfoCamaraderieCardCell camCell = baseCardGroup.ObtainCell<RosterUnitInfoCamaraderieCardCell>();
                        camCell.SetCard(iCard);
                        camCell.UpdateView();
                    }
                }

                // Camaraderie card upgrades
                for (int i = 0, len = unitUpgradeInfoList.Count; i < len; i++)
                {
                    Unit.LevelUpgradeInfo upgradeInfo = unitUpgradeInfoList[i];
                    if (upgradeInfo.camaraderieCards.Count > 0)
                    {
                        BasicInfoCellGroup upgradeGroup = cardGroupPool.Obtain<BasicInfoCellGroup>();
                        upgradeGroup.ClearAllCells<RosterUnitInfoCamaraderieCardCell>();
                        // Same level offset as the power groups: index i is headed as level i + 2.
                        upgradeGroup.SetText(string.Format(Game.GetUIString("squadSelectLevelHeader"), i + 2));

                        foreach (ICard card in upgradeInfo.camaraderieCards)
                        {
                            if (!card.Hidden && !card.IsQuirk)
                            {
                                RosterUnitInfoCamaraderieCardCell camCell = upgradeGroup.ObtainCell<RosterUnitInfoCamaraderieCardCell>();
                                camCell.SetCard(card);
                                camCell.UpdateView();
                            }
                        }
                    }
                }
            }
        }
    }
}
