/*
 * Shows the details of one Unit across text, portrait, stat panels, ability lists, equipment slots
 * and a squad display. SetUnit only stores the unit. UpdateView then refreshes each section in
 * turn, and every section returns early when no unit is set. As the IEquipmentCellController for
 * its slot cells, the panel receives their highlight, select, right-click, sell and unequip
 * callbacks and raises them as its own events, dropping null cells. It also toggles the name input
 * field, renames the unit from that field, and switches the bio area between its starting size and
 * an expanded size.
 */
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Peltetix.SRRW.Engine.Unit;

namespace Peltetix.SRRW.UI {
    public class GameMenuUnitDetailsPanel : AnimatingPanel, IEquipmentCellController
    {
        [Header("Unit Details")]
        [SerializeField] private TextMeshProUGUI unitNameText;
        [SerializeField] private TextMeshProUGUI unitClassText;
        [SerializeField] private TextMeshProUGUI unitLevelText;
        [SerializeField] private UnitPortrait unitPortrait;
        [Space(8)]
        [SerializeField] private TMP_InputField unitNameInputField;
        [SerializeField] private GameObject nameEditableIndicator;
        [SerializeField] private AnimatingPanel editingNameBG;
        [Space(8)]
        [SerializeField] private TextMeshProUGUI unitBioText;
        [SerializeField] private RectTransform unitBioRoot;
        [SerializeField] private Vector2 unitBioExpandedSize;
        [Space(8)]
        [SerializeField] private UnitPowerStatsPanel unitPowerStatsPanel;
        [SerializeField] private UnitStatBars unitStatBars;
        [SerializeField] private UnitCamaraderieList unitCamaraderieList;
        [Space(8)]
        [SerializeField] private List<EquipmentCell> equipmentSlots;
        [SerializeField] private NavigableButtonGroup unitEquipmentSlotsButtonGroup;
        [SerializeField] private EquipmentInventoryView inventoryView;
        [SerializeField] private NavigableButtonGroup inventoryButtonGroup;
        [Space(8)]
        [SerializeField] private AnimatingPanel abilitiesRoot;
        [SerializeField] private PowerOrTraitButtonList powersList;
        [SerializeField] private PowerOrTraitButtonList comboPowersList;
        [SerializeField] private PowerOrTraitButtonList traitsList;
        [SerializeField] private CamaraderieCardButtonList cardsList;
        [Space(8)]
        [SerializeField] private TraitInfoPanel traitInfoPanel;
        [SerializeField] private PowerInfoPanels powerInfoPanels;
        [SerializeField] private EquipmentInfoPanel equipmentInfoPanel1;
        [SerializeField] private EquipmentInfoPanel equipmentInfoPanel2;
        [SerializeField] private CamaraderieCard camaraderieCard;
        [Space(8)]
        [SerializeField] private ChibiSquadDisplay chibiSquad;
        [Space(8)]
        [SerializeField] private NavigableButtonGroupCollection buttonCollection;

        /// <summary>
        /// Captured in Init and restored when ExpandBio(false) is called.
        /// </summary>
        private Vector2 bioPanelStartingSize;
        
        public Unit Unit { get; private set; }

        public AnimatingPanel AbilitiesRoot => abilitiesRoot;
        public PowerOrTraitButtonList PowersList => powersList;
        public PowerOrTraitButtonList ComboPowersList => comboPowersList;
        public PowerOrTraitButtonList TraitsList => traitsList;
        public CamaraderieCardButtonList CardsList => cardsList;
        public EquipmentInfoPanel EquipmentInfoPanel1 => equipmentInfoPanel1;
        public EquipmentInfoPanel EquipmentInfoPanel2 => equipmentInfoPanel2;
        public EquipmentInventoryView InventoryView => inventoryView;
        public TraitInfoPanel TraitInfoPanel => traitInfoPanel;
        public PowerInfoPanels PowerInfoPanels => powerInfoPanels;
        public CamaraderieCard CamaraderieCard => camaraderieCard;
        public ChibiSquadDisplay ChibiSquad => chibiSquad;

        public NavigableButtonGroup UnitEquipmentSlotsButtonGroup => unitEquipmentSlotsButtonGroup;
        public NavigableButtonGroup InventoryButtonGroup => inventoryButtonGroup;
        public NavigableButtonGroupCollection ButtonCollection => buttonCollection;
        public TMP_InputField UnitNameInputField => unitNameInputField;
        
        public bool IsBioExpanded { get; private set; } = false;
        

        public event System.Action<EquipmentCell, bool> OnEquipmentCellHighlighted = delegate {};
        public event System.Action<EquipmentCell, bool> OnEquipmentCellSelected = delegate {};
        public event System.Action<EquipmentCell> OnEquipmentRightClicked = delegate {};
        public event System.Action<EquipmentCell, bool> OnEquipmentCellSellButtonSelected = delegate {};
        public event System.Action<EquipmentCell, bool> OnEquipmentCellUnequipButtonSelected = delegate {};
        
        
        /// <summary>
        /// A shared scratch buffer, cleared and refilled for the powers list and then again for the
        /// combo powers list on each refresh.
        /// </summary>
        List<UnitPower> unitPowers = new List<UnitPower>();


        #region Public Methods

        protected override void Init()
        {
            // These four lists are optional in the inspector, so each is accessed with the
            // null-conditional operator.
            powersList?.SetInputListener(GameMenuController.InputListener);
            comboPowersList?.SetInputListener(GameMenuController.InputListener);
            traitsList?.SetInputListener(GameMenuController.InputListener);
            cardsList?.SetInputListener(GameMenuController.InputListener);
            
            // This must be read before any ExpandBio call changes sizeDelta, or the collapsed size
            // would be lost.
            bioPanelStartingSize = unitBioRoot.sizeDelta;
            
            camaraderieCard.EnableHighlightingEffects(false);
            // The panel starts with the name field not interactable, its indicator hidden and the
            // editing background hidden.
            EnableUnitNameEditing(false);
            ShowNameEditingBG(false);
            
            
            base.Init();
        }
        
        public void SetUnit(Unit unit)
        {
            if(!isInitialized) Init();
            
            // This does not refresh anything; UpdateView must be called afterwards to show the new
            // unit.
            Unit = unit;
        }

        public void UpdateView()
        {
            if(!isInitialized) Init();
            
            // Each step checks Unit for null on its own, so with no unit set the whole call
            // changes nothing.
            UpdateText();
            UpdatePortrait();
            UpdateStats();
            UpdateCamaraderie();
            UpdatePowersAndTraitsAndCards();
            UpdateUnitEquipment();
            UpdateChibiSquad();
        }

        public void AnimateIn()
        {
            if(!isInitialized) Init();
            
            // Stopping every coroutine on this component means an AnimateOut called during
            // AnimateIn cancels the running DoAnimateIn and does not run alongside it.
            StopAllCoroutines();
            // Animating in passes 0.4 as the second argument, and animating out passes 0.25.
            SetVisible(true, 0.4f);
            StartCoroutine(DoAnimateIn());
        }

        public void AnimateOut()
        {
            if(!isInitialized) Init();

            StopAllCoroutines();
            SetVisible(false, 0.25f);
            StartCoroutine(DoAnimateOut());
        }

        public bool IsAPanelAnimating()
        {
            // Only the abilities root and the inventory view are checked, not this panel's own
            // animation.
            if (AbilitiesRoot.IsAnimatingInOrOut) return true;
            if (InventoryView.IsAnimatingInOrOut) return true;
            
            return false;
        }

        /// <summary>
        /// Expands out the bio section to fill out more of the window. Used to give more space for
        /// text instructions when doing the Unit Rename Dialogue scenario to help the user understand what
        /// they are doing. Returning to normal State sets IsBioExpanded to false. 
        /// </summary>
        public void ExpandBio(bool doExpand)
        {
            if(!isInitialized) Init();
            IsBioExpanded = doExpand;
            // Both sizes are RectTransform sizeDelta values; Init must have run first so the
            // starting size exists to return to.
            unitBioRoot.sizeDelta = doExpand ? unitBioExpandedSize : bioPanelStartingSize;
        }

        public void ShowStatDeltas(bool doShow, UnitStatValues statDelta)
        {
            // The same delta goes to the power stats preview and to the four bars, whose inputs
            // are its maxHealth, maxShields, maxArmor and maxEnergy fields.
            unitPowerStatsPanel.EnablePreview(doShow, statDelta);
            unitStatBars.ShowHealthDelta(doShow, statDelta.maxHealth);
            unitStatBars.ShowShieldDelta(doShow, statDelta.maxShields);
            unitStatBars.ShowArmorDelta(doShow, statDelta.maxArmor);
            unitStatBars.ShowEnergyDelta(doShow, statDelta.maxEnergy);
        }

        public void EnableUnitNameEditing(bool doEnable)
        {
            // Interactivity and the editable indicator are always switched together.
            unitNameInputField.interactable = doEnable;
            nameEditableIndicator.SetActive(doEnable);
        }

        public void ShowNameEditingBG(bool doEnable)
        {
            editingNameBG.SetVisible(doEnable);
        }

        public void SetInputNameToUnitName()
        {
            // With no unit or an empty field nothing happens. Otherwise the field is overwritten
            // with SetFullName's return value, not left with the typed text.
            if (Unit == null || string.IsNullOrEmpty(unitNameInputField.text)) return;
            unitNameInputField.text = Unit.SetFullName(unitNameInputField.text);
        }
        #endregion

        #region EquipmentCellController

        public void EquipmentCellHighlighted(EquipmentCell cell, bool doHighlight)
        {
            // The highlight, select and right-click callbacks below all drop null cells before
            // raising their event.
            if (cell == null) return;
            OnEquipmentCellHighlighted(cell, doHighlight);
        }
        public void EquipmentCellSelected(EquipmentCell cell, bool doSelect)
        {
            if (cell == null) return;
            OnEquipmentCellSelected(cell, doSelect);
        }

        public void EquipmentCellAlternateSelected(EquipmentCell cell)
        {
            if (cell == null) return;
            OnEquipmentRightClicked(cell);
        }

        public void BuyFromEquipmentCell(EquipmentCell cell)
        {
            
        }

        public void SellFromEquipmentCell(EquipmentCell cell)
        {
            if (cell == null) return;
            // Sell and unequip are always raised with true as the bool argument.
            OnEquipmentCellSellButtonSelected(cell, true);
        }

        public void EquipFromEquipmentCell(EquipmentCell cell)
        {
            
        }

        public void UnequipFromEquipmentCell(EquipmentCell cell)
        {
            if (cell == null) return;
            OnEquipmentCellUnequipButtonSelected(cell, true);
        }
        #endregion
        

        #region Internal Methods
        
        void UpdateText()
        {
            if(Unit == null) return;
            if (unitNameText != null) unitNameText.text = Unit.FullName;
            // The input field is reset to the stored name on every refresh, which overwrites any
            // unsaved typed text.
            if (unitNameInputField != null) unitNameInputField.text = Unit.FullName;
            if (unitClassText != null) unitClassText.text = Unit.UnitClassName;
            // The level comes from Tools.GetPooledStringFromInt and is not formatted here.
            if (unitLevelText != null) unitLevelText.text = Tools.GetPooledStringFromInt(Unit.CurrentLevel);
            if (unitBioText != null) unitBioText.text = Unit.Bio;
        }

        void UpdatePortrait()
        {
            if(Unit == null) return;
            // The level-up portrait variant is used for this panel.
            if (unitPortrait != null) unitPortrait.SetLevelUpPortrait(Unit);
        }

        void UpdateStats()
        {
            if(Unit == null) return;
            if(unitPowerStatsPanel != null) 
            {
                unitPowerStatsPanel.SetUnit(Unit);
                unitPowerStatsPanel.UpdateView();
            }
            if(unitStatBars != null) 
            {
                unitStatBars.SetUnit(Unit);
                unitStatBars.UpdateView();
                // Text mode is set after UpdateView, so the bars show remaining and max values.
                unitStatBars.ShowText(UnitStatsList.TextMode.RemainingAndMax);
            }
        }

        void UpdateCamaraderie()
        {
            if(Unit == null) return;
            if (unitCamaraderieList != null)
            {
                // Camaraderie is configured against the player's squad, not only this unit.
                unitCamaraderieList.Configure(Unit, Game.PlayerSquad);
                unitCamaraderieList.UpdateView();
            }
        }

        void UpdatePowersAndTraitsAndCards()
        {
            if(Unit == null) return;
            if (powersList != null)
            {
                unitPowers.Clear();
                // The plain powers list gets every power, so a combo power appears in both lists.
                foreach (UnitPower power in Unit.Powers) unitPowers.Add(power);
                powersList.SetList(unitPowers);
            }
            if (comboPowersList != null)
            {
                unitPowers.Clear();
                foreach (UnitPower power in Unit.Powers)
                {
                    // The combo list keeps only powers whose IsComboPower is true; e.g. three
                    // powers with one combo give 3 entries above and 1 here.
                    if (power.IsComboPower) unitPowers.Add(power);
                }
                comboPowersList.SetList(unitPowers);
            }
            if (traitsList != null) traitsList.SetList(Unit.Traits);
            if (cardsList != null) cardsList.SetList(Unit.CamaraderieCards); 
        }

        void UpdateUnitEquipment()
        {
            // With no unit, or no slot cells assigned in the inspector, the slot cells are left as
            // they were.
            if(Unit == null || equipmentSlots.Count == 0) return;
            for(int i=0, count=equipmentSlots.Count; i<count; i++)
            {
                // Cell i is shown only when the unit has more than i slots; e.g. 4 cells and a
                // unit with 2 slots configure cells 0 and 1 and hide cells 2 and 3.
                if (Unit.EquipmentSlots.Count > i)
                {
                    EquipmentCell cell = equipmentSlots[i];
                    // Passing this panel as the controller routes the cell's callbacks back into
                    // the EquipmentCellController methods above.
                    cell.Configure(this, i, Unit.EquipmentSlots[i]);
                    cell.ShowEquipment(Unit.Equipment.GetEquipmentInSlot(i));
                    // The count shown is the number of items in the player inventory compatible
                    // with this slot and unit.
                    cell.ShowCompatibleEquipmentCount(true,
                        Game.PlayerInventory.GetCountOfEquipmentCompatibleWithUnit(Unit.EquipmentSlots[i], Unit));
                    cell.SetVisible(true);
                }
                else equipmentSlots[i].SetVisible(false);
            }
        }

        void UpdateChibiSquad()
        {
            if(Unit == null) return;
            // The squad display shows only this unit as active.
            chibiSquad.SetOnlyOneActiveUnit(Unit);
        }
        

        #endregion
        
        #region Coroutines


        IEnumerator DoAnimateIn()
        {
            // Both coroutines wait one frame and then end; the actual transition comes from the
            // SetVisible call made before each one starts.
            yield return null;
        }

        IEnumerator DoAnimateOut()
        {
            yield return null;
        }

        #endregion
    }
}
