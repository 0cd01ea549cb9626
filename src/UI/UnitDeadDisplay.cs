using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>A generic, standard U.I. used to display a unit's current combat status. 
    /// This includes their Portrait, HP bar, current and maximum health, energy, effects, 
    /// battle power that is scheduled, reactions that the unit will be performing, their interrupt bar, 
    /// dead state, action preview, and scheduled power displays.</summary>
    public class CombatUnitHUDController : AnimatingPanel, ICombatHUDBuffCellController
    {
        /// <summary>
        /// Hide removes the whole HUD once the unit dies (see ShouldRemainHidden and RefreshState).
        /// ShowDeadIndicator keeps it and shows deadIndicator instead.
        /// </summary>
        public enum UnitDeadDisplay
        {
            Hide,
            ShowDeadIndicator
        }

        [Header("Combat Unit HUD Controller")]

        /// <summary>The target point that mouse buttons that are clicked (and are meant to do something.) </summary>
        [SerializeField]
        private Image rootRaycastObject;
        /// <summary>The portrait icon for the combat unit.</summary>
        [SerializeField]
        private UnitPortrait portraitImage;
        /// <summary>The text component that renders the combat unit's full name.</summary>
        [SerializeField]
        private TextMeshProUGUI unitNameText;
        /// <summary>
        /// Filled from the unit's current level and hidden when no Unit is set.
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI unitLevelText;
        /// <summary>Everything inside this panel will be hidden while this unit is dead.</summary>
        [SerializeField]
        private AnimatingPanel unitLevelRoot;
        /// <summary>The panel to display when this unit is "powering" during combat. Power indicator.</summary>
        [SerializeField]
        private AnimatingPanel powerScheduledIndicator = null;
        /// <summary>This is what the unit will do when it inevitably becomes dead.</summary>
        [Header("Dead Indicator")]
        [SerializeField]
        private UnitDeadDisplay unitDeadDisplay = UnitDeadDisplay.ShowDeadIndicator;

        [Header("Effects")]

        /// <summary>Every one of this unit's stack-able effects that needs to be displayed, 
        /// will be positioned and organized within this container.</summary>
        [SerializeField]
        private GameObject effectContainer = null;
        /// <summary>The template that defines how every one of this unit's stack-able 
        /// effects that needs to be displayed will look.</summary>
        [SerializeField]
        private CombatHUDBuffCell effectBuffCellTemplate = null;
        /// <summary>This button group allows us to navigate the buff gems that are displayed on this unit.</summary>
        [SerializeField]
        private NavigableButtonGroup effectButtonGroup = null;
        /// <summary>What we display for this unit when it is dead (a gravestone icon, or an animating panel that contains 
        /// the circle of gray that's darker at the edges and lighter in the middle.)</summary>
        [SerializeField]
        private AnimatingPanel deadIndicator = null;

        /// <summary>
        /// Used for player units, and for any non-combat Unit in preview mode. The flipped set
        /// below is used for enemy units.
        /// </summary>
        [Header("Active Power")]

        [SerializeField]
        private GameObject powerDisplayRoot = null;
        /// <summary>The text component that renders the name of the power this combat unit is scheduled to perform 
        /// on it's current turn.</summary>
        [SerializeField]
        private TextMeshProUGUI powerNameText = null;
        [SerializeField]
        private RectTransform powerCategoryImageRoot = null;
        [SerializeField]
        private Image powerCategoryImageBG = null;
        /// <summary>The icon that renders the category of the battle Power this combat unit is scheduled to perform on 
        /// it's current turn.</summary>
        [SerializeField]
        private Image powerCategoryImage = null;

        [Header("Active Power Flipped")]

        /// <summary>This is similar to <see cref="powerDisplayRoot"/>, but for an Enemy Combat Unit, which 
        /// will flip the info for the power to look good and aligned corrently.</summary>
        [SerializeField]
        private GameObject flippedPowerDisplayRoot = null;
        /// <summary>See <see cref="powerNameText"/>. This is similar, but for an Enemy Combat Unit, which 
        /// will flip the info for the power to look good and aligned corrently.</summary>
        [SerializeField]
        private TextMeshProUGUI flippedPowerNameText = null;
        /// <summary>See <see cref="powerDisplayRoot"/>. This is similar, but for an Enemy Combat Unit, which 
        /// will flip the info for the power to look good and aligned corrently.</summary>
        [SerializeField]
        private RectTransform flippedPowerCategoryImageRoot = null;
        /// <summary>See <see cref="powerCategoryImageBG"/>. This is similar, but for an Enemy Combat Unit, which 
        /// will flip the info for the power to look good and aligned corrently.</summary>
        [SerializeField]
        private Image flippedPowerCategoryImageBG = null;
        /// <summary>See <see cref="powerCategoryImage"/>. This is similar, but for an Enemy Combat Unit, which 
        /// will flip the info for the power to look good and aligned corrently.</summary>
        [SerializeField]
        private Image flippedPowerCategoryImage = null;

        [Header("Active Power Target")]

        /// <summary>The root object for the target image. We need this so we can turn the 
        /// target display off.</summary>
        [SerializeField]
        private GameObject targetImageRoot = null;
        /// <summary>The portrait icon for the target this combat unit is scheduled to use it's battle power on 
        /// within combat.</summary>
        [SerializeField]
        private UnitPortrait targetUnitPortrait = null;

        [Header("Health, Shields, Armor, Energy")]

        [SerializeField]
        private CombatUnitHUDHealthBarController healthBar = null;
        [SerializeField]
        private CombatUnitHUDHealthBarController shieldBar = null;
        [SerializeField]
        private CombatUnitHUDHealthBarController armorBar = null;
        [SerializeField]
        private CombatUnitHUDArmorController armorDisplay = null;
        /// <summary>Displays the unit's current amount of energy points.</summary>
        [SerializeField]
        private EnergyDisplayController energyDisplay = null;

        [Header("Interrupt")]
        /// <summary>Reacts to interrupt hit chance, damage, and threshold information.</summary>
        [SerializeField]
        private CombatInterruptDamageDisplay interruptDisplay = null;
        [SerializeField]
        private CombatUnitHUDHealthBarController interruptBar = null;

        [Header("Targeting Reactions")]

        /// <summary>Displays the kill shot indicator. This causes all of the targeted units to die instantly, 
        /// as they are in an interrupted state.</summary>
        [SerializeField]
        private GameObject reactionKillShot = null;
        /// <summary>Displays the late kill indicator. This causes all of the targeted units to die instantly, 
        /// as they are in an interrupted state.</summary>
        [SerializeField]
        private GameObject reactionLateKill = null;
        /// <summary>Displays the stunned reaction, most likely one that has been stunned passively by another unit.</summary>
        [SerializeField]
        private GameObject reactionStunned = null;
        /// <summary>Displays the guarded reaction, most likely one that has been guarded passively by another unit.</summary>
        [SerializeField]
        private GameObject reactionGuarded = null;
        /// <summary>Displays the "overwatch" reaction, which means the unit will hit back 
        /// with a reaction power IF it's successful in avoiding damage or an effect.</summary>
        [SerializeField]
        private GameObject reactionOverwatch = null;
        /// <summary>Displays the "return fire" reaction, which means the unit will hit back 
        /// with a reaction power that is a one target, direct damage 
        /// power (IF the damage is successful.)</summary>
        [SerializeField]
        private GameObject reactionReturnFire = null;
        /// <summary>Displays the "Reflect damage" reaction, which means any damage dealt by the incoming 
        /// damage or effect will be reflected back to it's source as a percentage of the damage.</summary>
        [SerializeField]
        private GameObject reactionReflectDamage = null;

        [Header("Vulnerabilities")]

        /// <summary>Displays all relevent vulnerabilites such as mind, spirit, and body.</summary>
        [SerializeField]
        private ObjectPool vulnerabiltyReactions = null;

        [Header("Highlighted")]

        /// <summary>What we show (with an animating panel,) when this combat unit is highlighted by the mouse.</summary>
        [SerializeField]
        private GameObject highlightedIndicator = null;
        /// <summary>What we show (with an animating panel,) when this combat unit is NOT highlighted by the mouse.</summary>
        [SerializeField]
        private GameObject unhighlightedIndicator = null;

        [Header("Positions")]

        /// <summary>When we setup the combat view panel, we need to know where each HUD should be located, 
        /// so we can give them a world position.</summary>
        [SerializeField]
        private RectTransform effectPanelPosition = null;
        /// <summary>If this combat unit is active, when the mouse button is highlighted, like hovering over 
        /// a character id, we scale it up to be more visible.</summary>
        [SerializeField]
        private Vector3 scaleWhenHighlighted = Vector3.one;
        /// <summary>If this combat unit is active, when the mouse isn't highlighting a character id, 
        /// we scale it down to reduce the focus/spotlight on the active unit.</summary>
        [SerializeField]
        private Vector3 scaleWhenNotHighlighted = Vector3.one;

        /// <summary>A mouse button input for this combat unit. When it's selected, it selects this unit (or deselects it.)</summary>
        [Header("Mouse")]
        [SerializeField]
        private NavigableButton mouseButton = null;
        /// <summary>
        /// Shown only while allowed, the unit is a player unit executing a power, and mouseButton
        /// is highlighted.
        /// </summary>
        [SerializeField]
        private NavigableButton mouseCancelPowerButton = null;

        [Header("Audio")]
        [SerializeField]
        private AudioClip powerCancelledAudio = null;

        /// <summary>The combat controller that's currently has this HUD connected 
        /// and showing info about the combat unit that's associated with it.</summary>
        private CombatHUDController controller = null;
        /// <summary>Allows us to connect to the game's official "on combat" activity so 
        /// we can react to changes, such as combat unit state changes.</summary>
        private Combat combat = null;

        /// <summary>
        /// Set by EnableMouseCancelPowerButton; this alone never shows the button.
        /// </summary>
        private bool allowShowingMouseCancelPowerButton = false;
        /// <summary>
        /// Recomputed in RefreshPowerDisplay from the unit's state.
        /// </summary>
        private bool showMouseCancelPowerButtonOnHighlight = false;

        /// <summary>
        /// Cells are created on demand and never destroyed. Unused ones stay hidden, and cell i
        /// shows the i-th effect category.
        /// </summary>
        private List<CombatHUDBuffCell> effectCells = new List<CombatHUDBuffCell>();
        /// <summary>This is the Unit that this HUD is supposed to represent and provide details about 
        /// it's current combat status.</summary>
        public Combat.CombatUnit CombatUnit { get; private set; } = null;
        /// <summary>If this HUD is set up to render this unit's default behavior 
        /// (outside of combat,) it'll be assigned to this.</summary>
        public Unit Unit { get; private set; } = null;
        /// <summary>The button group that handles the navigation of the buff cells displayed on the unit.</summary>
        public NavigableButtonGroup EffectButtonGroup => effectButtonGroup;
        /// <summary>
        /// While false, RefreshEffects keeps the container inactive even when there are effects.
        /// </summary>
        public bool ShowEffectList { get; private set; } = true;
        /// <summary>Represents the desired position for the unit effect panel.</summary>
        public RectTransform EffectPanelPosition => effectPanelPosition;
        /// <summary>If the HUD's combat unit has completed the combat, it should no longer be displayed as 
        /// a unit (because the combat instance is done,) but it can be shown if the combat unit ended up dying.</summary>
        /// <remarks>We need to hide this on the overview if the combat is completed, because the UnitSets 
        /// are now useless, and the combat HUDs can't be matched to an object, 
        /// which means the garbage collector for the HUD will make the HUDs disappear.</remarks>
        public bool ShouldRemainHidden => CombatUnit == null || (CombatUnit.State == Combat.CombatUnit.UnitState.Dead && unitDeadDisplay == UnitDeadDisplay.Hide);

        /// <summary>
        /// Indicators are reset and button handlers attached before game handlers connect, because
        /// connecting can deliver combat callbacks at once.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            // The template stays inactive; only its clones are shown.
            effectBuffCellTemplate?.gameObject.SetActive(false);
            ShowAllReactions(false);
            ShowHighlightedState(false);
            interruptBar?.ShowText(UnitStatsList.TextMode.RemainingOnly);
            vulnerabiltyReactions?.Clear<VulnerabilityReactionCell>();

            if (mouseButton != null)
            {
                mouseButton.OnSelected += MouseButton_OnSelected;
                mouseButton.OnHighlighted += MouseButton_OnHighlighted;
            }

            if (mouseCancelPowerButton != null)
            {
                allowShowingMouseCancelPowerButton = false;
                mouseCancelPowerButton.SetVisible(false);
                mouseCancelPowerButton.OnSelected += MouseCancelPowerButton_OnSelected;
            }

            ConnectGameHandlers();
        }

        /// <summary>
        /// Every public entry point also initialises on demand, so calls that come before Awake
        /// still find a ready HUD.
        /// </summary>
        private void Awake()
        {
            if (!isInitialized)
            {
                Init();
            }
        }

        private void OnDestroy()
        {
            DisconnectGameHandlers();
        }

        /// <summary>
        /// Joins a combat already in progress immediately; otherwise waits for OnCombatConnected.
        /// </summary>
        protected override void OnGameConnected(SRRWGame game)
        {
            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;

            if (game.IsInCombat())
            {
                OnCombatConnected(game.ActiveCombat);
            }
        }

        /// <summary>
        /// Leaves any active combat, so this HUD stops receiving its events once disconnected.
        /// </summary>
        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnCombatConnected -= OnCombatConnected;
            game.OnCombatDisconnected -= OnCombatDisconnected;
            if (game.IsInCombat())
            {
                OnCombatDisconnected(game.ActiveCombat);
            }
        }

        private void OnCombatConnected(Combat combat)
        {
            this.combat = combat;
            combat.OnUnitStateChanged += OnUnitStateChanged;
            combat.OnPowerExecutionScheduled += OnPowerExecutionScheduled;
            combat.OnPowerExecutionUnscheduled += OnPowerExecutionUnscheduled;
            combat.OnCombatAdvancedToNextRound += OnCombatAdvancedToNextRound;
            // Subscribed per combat; OnCombatDisconnected must remove the same set of handlers.
            CombatController.OnCombatTimeElapsed += OnCombatTimeElapsed;
        }

        private void OnCombatDisconnected(Combat combat)
        {
            // Unsubscribes through the parameter, since the field is cleared first.
            this.combat = null;
            combat.OnUnitStateChanged -= OnUnitStateChanged;
            combat.OnPowerExecutionScheduled -= OnPowerExecutionScheduled;
            combat.OnPowerExecutionUnscheduled -= OnPowerExecutionUnscheduled;
            combat.OnCombatAdvancedToNextRound -= OnCombatAdvancedToNextRound;
            CombatController.OnCombatTimeElapsed -= OnCombatTimeElapsed;
        }

        /// <summary>
        /// Interrupt and power widgets both depend on the Executing state, so they refresh together
        /// with the state.
        /// </summary>
        private void OnUnitStateChanged(Combat.CombatUnit unit, Combat.CombatUnit.UnitState oldState, Combat.CombatUnit.UnitState state)
        {
            if (unit == CombatUnit)
            {
                RefreshState();
                RefreshPowerDisplay();
                RefreshInterrupt();
            }
        }

        private void OnPowerExecutionScheduled(Combat.CombatTime time, Combat.CombatPowerExecution powerExecution)
        {
            if (powerExecution.power.Unit == CombatUnit)
            {
                RefreshPowerDisplay();
            }
        }

        private void OnPowerExecutionUnscheduled(Combat.CombatTime time, Combat.CombatPowerExecution powerExecution)
        {
            if (powerExecution.power.Unit == CombatUnit)
            {
                RefreshPowerDisplay();
            }
        }

        /// <summary>
        /// Runs on every time tick, so the power name and target follow schedule changes.
        /// </summary>
        private void OnCombatTimeElapsed(int rounds, float seconds)
        {
            RefreshPowerDisplay();
        }

        private void OnCombatAdvancedToNextRound()
        {
            RefreshPowerDisplay();
        }

        /// <summary>Sets the controller for this HUD. It must be set by a controller, 
        /// otherwise the controller won't be able to care that we're moving the mouse over/out of 
        /// this HUD's collider area.</summary>
        public void SetController(CombatHUDController controller)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.controller = controller;
        }
        /// <summary>Sets the Unit (which is for general navigation and used primarily outside of combat 
        /// encounters,) that this combat hud should be representing.</summary>
        public void SetUnit(Unit unit)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (Unit != null)
            {
                Unit.OnCurrentEnergyChanged -= OnCurrentEnergyChanged;
            }

            Unit = unit;
            CombatUnit = null;

            if (Unit != null)
            {
                Unit.OnCurrentEnergyChanged += OnCurrentEnergyChanged;
            }
        }
        /// <summary>Sets the Combat Unit that this combat hud should be representing.</summary>
        public void SetUnit(Combat.CombatUnit unit)
        {
            if (!isInitialized)
            {
                Init();
            }

            SetUnit(unit?.Unit);

            CombatUnit = unit;
        }

        /// <summary>Provides refresh commands for every component in this combat unit HUD.</summary>
        public void RefreshView()
        {
            if (!isInitialized)
            {
                Init();
            }

            RefreshPortrait();
            RefreshUnitLevel();
            RefreshUnitName();
            RefreshHealth();
            RefreshShield();
            RefreshArmor();
            RefreshEnergy();
            RefreshInterrupt();
            RefreshEffects();
            RefreshState();
            RefreshPowerDisplay();
        }

        /// <summary>Updates the health text with new values.</summary>
        public void RefreshHealth()
        {
            if (Unit == null)
            {
                return;
            }

            if(healthBar != null)
            {
                healthBar.UpdateView(Unit.CurrentHealth, Unit.MaximumHealth);
            }
        }
        /// <summary>Updates the shield text with new values.</summary>
        public void RefreshShield()
        {
            if (Unit == null)
            {
                return;
            }

            if (shieldBar != null)
            {
                // A unit with no shield cap gets no shield bar at all.
                bool visible = Unit.ShieldCap > 0f;
                shieldBar.SetVisible(visible);

                if (visible)
                {
                    shieldBar.UpdateView(Unit.CurrentShield, Unit.ShieldCap);
                }
            }
        }
        /// <summary>Updates the armor text with new values.</summary>
        public void RefreshArmor()
        {
            if (Unit == null)
            {
                return;
            }

            // In combat, armour comes from the combat unit's calculation; outside combat, the
            // stored current value is used.
            float armorValue = CombatUnit != null ? CombatUnit.CalculateCurrentArmorValue() : Unit.CurrentArmor;

            if (armorBar != null)
            {
                // The bar depends on maximum armour and the display on current armour, so a unit
                // with maximum armour but none left shows the bar without the display.
                bool visible = Unit.ArmorMax > 0f;
                armorBar.SetVisible(visible);

                if (visible)
                {
                    armorBar.UpdateView(armorValue, Unit.ArmorMax);
                }
            }

            if (armorDisplay != null)
            {
                bool visible = armorValue > 0f;
                armorDisplay.SetVisible(visible);

                if (visible)
                {
                    armorDisplay.UpdateView(armorValue);
                }
            }
        }
        /// <summary>Refreshes the unit's energy.</summary>
        public void RefreshEnergy()
        {
            if (Unit == null)
            {
                return;
            }

            if (energyDisplay != null)
            {
                energyDisplay.SetUnit(Unit);
                energyDisplay.UpdateView();
            }
        }

        /// <summary>Updates the interrupt information, if this combat unit is in combat.</summary>
        public void RefreshInterrupt()
        {
            // Outside combat, both interrupt widgets are hidden.
            if (CombatUnit != null)
            {
                if (interruptDisplay != null)
                {
                    interruptDisplay.SetUnit(CombatUnit);
                    interruptDisplay.UpdateView();
                }

                if (interruptBar != null)
                {
                    // The bar appears only while the unit is executing and can be interrupted.
                    bool visible = CombatUnit.State == Combat.CombatUnit.UnitState.Executing && CombatUnit.IsInterruptable;
                    interruptBar.SetVisible(visible);

                    if (visible)
                    {
                        interruptBar.UpdateView(CombatUnit.RemainingInterruptThreshold, CombatUnit.TotalInterruptThreshold);
                    }
                }
            }
            else
            {
                ShowInterruptDisplay(false);
            }
        }

        /// <summary>Updates the status effect indicators in the combat unit HUD, if present.</summary>
        public void RefreshEffects()
        {
            // Effects are only available on the combat view.
            if (CombatUnit == null)
            {
                return;
            }

            // If we don't have the component set up, we just return as the effect 
            // container and the template are the only things that are required.
            if (effectContainer == null || effectBuffCellTemplate == null)
            {
                return;
            }

            // Hide the existing cells before we fill them again.
            for (int i = 0, iLen = effectCells.Count; i < iLen; i++)
            {
                effectCells[i].SetVisible(false);
            }

            // Just returns as the unit is in a dead state, so no effects to display.
            if (CombatUnit.State == Combat.CombatUnit.UnitState.Dead)
            {
                return;
            }

            // Categories are deduplicated: three effects of one category give a single cell.
            // Hidden effects and effects with no category are skipped.
            List<EffectCategoryData> effectCategories = new List<EffectCategoryData>();
            int totalEffectInstances = CombatUnit.Unit.Effects.Count;
            for (int i = 0; i < totalEffectInstances; i++)
            {
                if (CombatUnit.Unit.Effects[i].Effect.EffectData.hidden)
                {
                    continue;
                }

                EffectCategoryData thisData = CombatUnit.Unit.Effects[i].Effect.Category;
                if (thisData == null)
                {
                    continue;
                }

                if (!effectCategories.Contains(thisData))
                {
                    effectCategories.Add(thisData);
                }
            }

            // Empty after filtering, or switched off by ShowEffects, means the container stays
            // inactive.
            effectContainer.SetActive(effectCategories.Count > 0 && ShowEffectList);

            bool needsRefresh = false;
            // Only the shortfall is created: five categories with three cells adds two. When cells
            // outnumber categories the loop does not run.
            for (int i = 0, iLen = effectCategories.Count - effectCells.Count; i < iLen; i++)
            {
                CombatHUDBuffCell newEffectCell = Instantiate(effectBuffCellTemplate, effectContainer.transform);
                newEffectCell.Configure(this);
                effectCells.Add(newEffectCell);
                needsRefresh = true;
            }

            // The navigation list is rebuilt only when cells were added.
            if (needsRefresh && effectButtonGroup != null)
            {
                effectButtonGroup.RefreshButtonList();
            }

            for (int i = 0, iLen = effectCategories.Count; i < iLen; i++)
            {
                effectCells[i].gameObject.name = effectCategories[i].name;
                effectCells[i].UpdateView(effectCategories[i], 1, CombatUnit.IsEnemyUnit);
                effectCells[i].SetVisible(true);
            }
        }

        /// <summary>Displays the estimated change in numeric stats for the unit.</summary>
        /// <remarks>Make sure you run <see cref="AnimateBarsToPreviews"/> if/when you want to animate the changes.</remarks>
        /// <param name="doEnable">Whether or not to enable the preview after it's been calculated.</param>
        /// <param name="estimatedResults">The estimated changes to the stats of this unit.</param>
        public void EnableDamagePreview(bool doEnable, Combat.CombatUnitPower.EstimatedResults estimatedResults)
        {
            if (Unit == null)
            {
                return;
            }

            float armorValue = CombatUnit != null ? CombatUnit.CalculateCurrentArmorValue() : Unit.CurrentArmor;

            if (healthBar != null && healthBar.IsVisible)
            {
                healthBar.EnablePreview(doEnable, Unit.CurrentHealth + estimatedResults.healthDelta, Unit.MaximumHealth);
            }

            if (shieldBar != null && shieldBar.IsVisible)
            {
                shieldBar.EnablePreview(doEnable, Unit.CurrentShield + estimatedResults.shieldDelta, Unit.ShieldCap + estimatedResults.shieldCapDelta);
            }

            if (armorBar != null && armorBar.IsVisible)
            {
                armorBar.EnablePreview(doEnable, armorValue + estimatedResults.armorDelta, Unit.ArmorMax);
            }

            if (armorDisplay != null && armorDisplay.IsVisible)
            {
                armorDisplay.EnablePreview(doEnable, armorValue + estimatedResults.armorDelta);
            }

            if (energyDisplay != null && energyDisplay.IsVisible)
            {
                energyDisplay.EnablePreview(doEnable, Unit.CurrentEnergy + estimatedResults.energyDelta, Unit.MaximumEnergy);
            }

            if (CombatUnit != null && interruptDisplay != null && interruptDisplay.IsVisible)
            {
                interruptDisplay.EnablePreview(doEnable, CombatUnit.RemainingInterruptThreshold + estimatedResults.interruptThresholdDelta, CombatUnit.TotalInterruptThreshold);
            }

            if (CombatUnit != null && interruptBar != null && interruptBar.IsVisible)
            {
                interruptBar.EnablePreview(doEnable, CombatUnit.RemainingInterruptThreshold + estimatedResults.interruptThresholdDelta, CombatUnit.TotalInterruptThreshold);
            }

            // Health 10 with a delta of -12 gives -2, so a kill indicator shows; lateKill picks
            // which one.
            ShowKillShotReaction(doEnable && Unit.CurrentHealth + estimatedResults.healthDelta <= 0f, estimatedResults.lateKill);
        }
        /// <summary>Animates the currently active bars to their previewed value, which shows the results for the unit 
        /// if the power was executed.</summary>
        public IEnumerator AnimateBarsToPreviews(float time = 0.3f, bool updateViewOnAnimationComplete = true)
        {
            if (Unit == null || !isActiveAndEnabled)
            {
                yield break;
            }

            if (healthBar != null && healthBar.IsVisible)
            {
                StartCoroutine(healthBar.AnimateCurrentHealthToPreviewHealth(time, updateViewOnAnimationComplete));
            }

            if (shieldBar != null && shieldBar.IsVisible)
            {
                StartCoroutine(shieldBar.AnimateCurrentHealthToPreviewHealth(time, updateViewOnAnimationComplete));
            }

            if (armorBar != null && armorBar.IsVisible)
            {
                StartCoroutine(armorBar.AnimateCurrentHealthToPreviewHealth(time, updateViewOnAnimationComplete));
            }

            if (armorDisplay != null && armorDisplay.IsVisible)
            {
                StartCoroutine(armorDisplay.AnimateCurrentHealthToPreviewHealth(time, updateViewOnAnimationComplete));
            }

            if (CombatUnit != null && interruptBar != null && interruptBar.IsVisible)
            {
                StartCoroutine(interruptBar.AnimateCurrentHealthToPreviewHealth(time, updateViewOnAnimationComplete));
            }

            yield return Tools.GetPooledWaitForSeconds(time);
        }

        /// <summary>Displays the combat unit's scheduled power if it has one, including:
        /// The power name, it's category icon, the target being used, and (possibly) the aim type.</summary>
        public void RefreshPowerDisplayUsingPreviewMode(Power power)
        {
            if (Unit == null)
            {
                return;
            }

            if (powerDisplayRoot == null || flippedPowerDisplayRoot == null)
            {
                return;
            }

            if (!Game.Rules.displayUnitIntelHUD || power == null)
            {
                powerDisplayRoot.SetActive(false);
                flippedPowerDisplayRoot.SetActive(false);
                return;
            }

            flippedPowerDisplayRoot.SetActive(CombatUnit != null && CombatUnit.IsEnemyUnit);
            powerDisplayRoot.SetActive(!flippedPowerDisplayRoot.activeSelf);

            // Always show the power this combat unit is scheduled to perform on their turn, if they have one.
            RefreshPowerInfo(power);

            // Don't show an aim type, because it's not a battle power (because it doesn't have an aim.)

            // We don't have a target, as we're expecting to pass the display of power info and not the battle power info or a target.
            // This means this will disable the target display.
            RefreshPowerTarget(null);
        }

        /// <summary>Displays all of the reaction icons that a combat unit could use under different 
        /// scenarios during combat.</summary>
        public void ShowAllReactions(bool doShow)
        {
            ShowKillShotReaction(doShow, false);
            ShowStunnedReaction(doShow);
            ShowGuardedReaction(doShow);
            ShowOverwatchReaction(doShow);
            ShowReturnFireReaction(doShow);
            ShowReflectDamageReaction(doShow);
        }
        /// <summary>Displays the "late kill" indicator, which is the same as the "kill shot" 
        /// icon where they will die instantly as they are in an interrupted mode and we are dealing damage to them.</summary>
        public void ShowKillShotReaction(bool doShow, bool isLateKill = false)
        {
            // Kill shot and late kill never show together; isLateKill picks one.
            if (reactionKillShot != null)
            {
                reactionKillShot.SetActive(doShow && !isLateKill);
            }

            if(reactionLateKill != null)
            {
                reactionLateKill.SetActive(doShow && isLateKill);
            }
        }
        /// <summary>See <see cref="ShowAllReactions(bool)"/>. Handles the stunned reaction indicator.</summary>
        public void ShowStunnedReaction(bool doShow)
        {
            reactionStunned?.SetActive(doShow);
        }
        /// <summary>See <see cref="ShowAllReactions(bool)"/>. Handles the guarded reaction indicator.</summary>
        public void ShowGuardedReaction(bool doShow)
        {
            reactionGuarded?.SetActive(doShow);
        }
        /// <summary>See <see cref="ShowAllReactions(bool)"/>. Handles the overwatch reaction indicator.</summary>
        public void ShowOverwatchReaction(bool doShow)
        {
            reactionOverwatch?.SetActive(doShow);
        }
        /// <summary>See <see cref="ShowAllReactions(bool)"/>. Handles the return fire reaction indicator.</summary>
        public void ShowReturnFireReaction(bool doShow)
        {
            reactionReturnFire?.SetActive(doShow);
        }
        /// <summary>See <see cref="ShowAllReactions(bool)"/>. Handles the Reflect Damage reaction indicator.</summary>
        public void ShowReflectDamageReaction(bool doShow)
        {
            reactionReflectDamage?.SetActive(doShow);
        }
        /// <summary>Shows a vulnerability - either the express or indirect enum for the source of the vulnerability.</summary>
        public void ShowVulnerabilityReaction(Vulnerability vulnerability)
        {
            if(vulnerabiltyReactions == null || vulnerability == null || string.IsNullOrEmpty(vulnerability.VulnerableLabel))
            {
                return;
            }

            // Each call adds another cell, so showing the same vulnerability twice gives two.
            // Clear with HideAllVulnerabilityReactions before showing again.
            vulnerabiltyReactions.Obtain<VulnerabilityReactionCell>()?.Configure(vulnerability);
        }
        /// <summary>Hides all vulnerabilities.</summary>
        public void HideAllVulnerabilityReactions()
        {
            if(vulnerabiltyReactions == null)
            {
                return;
            }

            vulnerabiltyReactions.Clear<VulnerabilityReactionCell>();
        }

        /// <summary>Displays the interrupt HUD information or hides it.</summary>
        public void ShowInterruptDisplay(bool doShow)
        {
            interruptDisplay?.SetVisible(doShow, 0f);
            interruptBar?.SetVisible(doShow, 0f);
        }

        /// <summary>If this combat unit hud is representing and displaying a combat unit that 
        /// the mouse is hovering over, we can highlight it so it's more clear which unit the mouse is over.</summary>
        /// <remarks>We can highlight a combat unit with this and resize the HUD.</remarks>
        /// <param name="doShow">Highlight the combat unit or not.</param>
        public void ShowHighlightedState(bool doShow)
        {
            if (highlightedIndicator != null)
                highlightedIndicator.SetActive(doShow);

            if (unhighlightedIndicator != null)
                unhighlightedIndicator.SetActive(!doShow);

            // Scale is applied even when neither indicator is assigned.
            RectTransform.localScale = doShow ? scaleWhenHighlighted : scaleWhenNotHighlighted;
        }
        /// <summary>Enables allowing any raycasts to hit this Full HUD, so it can interact 
        /// with anything, such as the mouse+cursor.</summary>
        public void EnableInteractable(bool doEnable)
        {
            if (rootRaycastObject == null)
            {
                return;
            }

            rootRaycastObject.raycastTarget = doEnable;
        }
        public void EnableMouseButton(bool doEnable)
        {
            if (mouseButton == null)
            {
                return;
            }

            mouseButton.SetVisible(doEnable);
        }
        public void EnableMouseCancelPowerButton(bool doEnable)
        {
            if(mouseCancelPowerButton == null)
            {
                return;
            }

            allowShowingMouseCancelPowerButton = doEnable;
            UpdateMouseCancelPowerButtonState();
        }
        /// <summary>Shares the highlighted status of this/another similar cell.</summary>
        public void HighlightBuffCell(CombatHUDBuffCell cell, bool isHighlighted)
        {
            controller?.HighlightEffect(this, cell, isHighlighted);
        }
        /// <summary>Whether or not there are any active/displaying effects.</summary>
        public bool IsAStatusEffectShowing()
        {
            // Uses activeSelf, so a cell counts as showing even while its container is inactive.
            for (int i = 0, iLen = effectCells.Count; i < iLen; i++)
            {
                if (effectCells[i].gameObject.activeSelf)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>Revealing/hiding numeric/textual values on the unit.</summary>
        public void ShowText(bool doShow)
        {
            // Armour and interrupt text are left unchanged.
            healthBar?.ShowText(doShow ? UnitStatsList.TextMode.RemainingAndMax : UnitStatsList.TextMode.HideAll);
            shieldBar?.ShowText(doShow ? UnitStatsList.TextMode.RemainingAndMax : UnitStatsList.TextMode.HideAll);
            energyDisplay?.ShowText(doShow ? UnitStatsList.TextMode.RemainingAndMax : UnitStatsList.TextMode.HideAll);
        }
        /// <summary>Showing/hiding the effects on the unit.</summary>
        public void ShowEffects(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Sets the container directly, whatever the effect count. The next RefreshEffects
            // applies the count rule again.
            ShowEffectList = doShow;
            effectContainer.SetActive(doShow);
        }
        private void RefreshPortrait()
        {
            if (portraitImage == null)
            {
                return;
            }

            if (Unit != null)
            {
                portraitImage.SetPortrait(Unit);
                portraitImage.gameObject.SetActive(true);
            }
            else
            {
                portraitImage.gameObject.SetActive(false);
            }
        }

        /// <summary>Refreshes the text used to display the unit level, if applicable.</summary>
        private void RefreshUnitLevel()
        {
            if(unitLevelText == null)
            {
                return;
            }

            if (Unit != null)
            {
                unitLevelText.text = Tools.GetPooledStringFromInt(Unit.CurrentLevel);
                unitLevelText.gameObject.SetActive(true);
            }
            else
            {
                unitLevelText.gameObject.SetActive(false);
            }
        }

        private void RefreshUnitName()
        {
            if (unitNameText == null || Unit == null)
            {
                return;
            }

            unitNameText.text = Unit.FullName;
        }

        /// <summary>When the unit state changes, we need to update some of the content in this 
        /// combat hud, such as whether or not the dead icon should be displayed/hidden.</summary>
        private void RefreshState()
        {
            if (CombatUnit == null)
            {
                return;
            }

            // This only hides; nothing here shows the HUD again if the state changes back.
            if (unitDeadDisplay == UnitDeadDisplay.Hide && CombatUnit.State == Combat.CombatUnit.UnitState.Dead)
            {
                SetVisible(false);
            }

            if (deadIndicator != null)
            {
                deadIndicator.SetVisible(CombatUnit.State == Combat.CombatUnit.UnitState.Dead);
            }

            if(unitLevelRoot != null)
            {
                unitLevelRoot.SetVisible(CombatUnit.State != Combat.CombatUnit.UnitState.Dead);
            }

            // On death, the effect cells are all hidden.
            if (CombatUnit.State == Combat.CombatUnit.UnitState.Dead)
            {
                RefreshEffects();
            }
        }

        /// <summary>Updates the information displayed for a power, and what the 
        /// power will cause, such as targeting/damaging effects.</summary>
        private void RefreshPowerDisplay()
        {
            if (powerDisplayRoot != null && flippedPowerDisplayRoot != null)
            {
                // Both roots must be assigned; the power display shows only while executing.
                if (CombatUnit == null || CombatUnit.State != Combat.CombatUnit.UnitState.Executing)
                {
                    powerDisplayRoot.SetActive(false);
                    flippedPowerDisplayRoot.SetActive(false);
                }
                else if (CombatUnit != null)
                {
                    // Player and enemy units each use their own root. A unit that is neither shows
                    // no power display.
                    powerDisplayRoot.SetActive(CombatUnit.IsPlayerUnit);
                    flippedPowerDisplayRoot.SetActive(CombatUnit.IsEnemyUnit);

                    // Relies on CurrentPowerExecution being set whenever the state is Executing.
                    RefreshPowerInfo(CombatUnit.CurrentPowerExecution.power.Power.Power);
                    RefreshPowerTarget(CombatUnit.CurrentPowerExecution.target);
                }
            }

            if (powerScheduledIndicator != null)
            {
                bool isActive = CombatUnit != null && CombatUnit.State == Combat.CombatUnit.UnitState.Executing;
                powerScheduledIndicator.SetVisible(isActive);
            }

            if(mouseCancelPowerButton != null && mouseButton != null)
            {
                // One of the three conditions for showing the cancel button; the highlight is
                // checked when the button updates.
                showMouseCancelPowerButtonOnHighlight = CombatUnit != null && CombatUnit.State == Combat.CombatUnit.UnitState.Executing && CombatUnit.IsPlayerUnit;
                UpdateMouseCancelPowerButtonState();
            }
        }

        private void RefreshPowerInfo(Power power)
        {
            // Must choose the same side as the root the caller activated: normal for no combat
            // unit or a player unit, flipped otherwise.
            TextMeshProUGUI usedTextRoot = CombatUnit == null || CombatUnit.IsPlayerUnit ? powerNameText : flippedPowerNameText;
            Image usedBGRoot = CombatUnit == null || CombatUnit.IsPlayerUnit ? powerCategoryImageBG : flippedPowerCategoryImageBG;
            Image usedCatImage = CombatUnit == null || CombatUnit.IsPlayerUnit ? powerCategoryImage : flippedPowerCategoryImage;

            if (usedTextRoot != null)
            {
                usedTextRoot.gameObject.SetActive(true);
                usedTextRoot.text = power.Name;
            }

            if(usedBGRoot == null || usedCatImage == null)
            {
                return;
            }

            PowerCategoryData powerCat = power.Category;
            // An unreadable colour string falls back to black.
            if (ColorUtility.TryParseHtmlString(powerCat.colour, out var colour))
            {
                usedBGRoot.color = colour;
            }
            else
            {
                usedBGRoot.color = Color.black;
            }

            // A missing icon disables the image rather than leaving the previous category's
            // sprite.
            Sprite icon = GameController.UIAtlasController.GetPowerCategorySprite(powerCat.sprite);
            if (icon != null)
            {
                usedCatImage.sprite = icon;
                usedCatImage.enabled = true;
            }
            else
            {
                usedCatImage.enabled = false;
            }
        }

        /// <summary>Displays the target of the combat unit's scheduled power during combat.</summary>
        private void RefreshPowerTarget(Combat.CombatUnit combatUnit)
        {
            if (targetUnitPortrait == null || targetImageRoot == null)
            {
                return;
            }

            if (combatUnit != null)
            {
                targetUnitPortrait.SetPortrait(combatUnit.Unit);
                targetImageRoot.SetActive(true);
            }
            else
            {
                targetImageRoot.SetActive(false);
            }
        }

        private void OnCurrentEnergyChanged(Unit unit, float previousEnergy, float currentEnergy)
        {
            RefreshEnergy();
        }

        /// <summary>When the Button we've added into the combat hud is selected (either by mouse or keyboard 
        /// navigation,) we try to select the combat unit that this hud is meant to be assigned and 
        /// displaying information about (including default info and "combat" info.)</summary>
        private void MouseButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // Only acts on selection, not deselection, and only for a combat unit.
            if (isSelected && controller != null && CombatUnit != null)
            {
                controller.Select(CombatUnit);
            }
        }

        /// <summary>When the Button we've added into the combat hud is highlighted (either by mouse or keyboard 
        /// navigation,) we try to highlight the combat unit that this hud is meant to be assigned and 
        /// displaying information about (including default info and "combat" info.)</summary>
        private void MouseButton_OnHighlighted(NavigableButton button, bool isHighlighted)
        {
            if (controller != null && CombatUnit != null)
            {
                controller.Highlight(CombatUnit, isHighlighted);
                UpdateMouseCancelPowerButtonState();
            }
        }

        /// <summary>Cancels the scheduled power - only if the unit is player-owned and a power is 
        /// scheduled to execute.</summary>
        private void MouseCancelPowerButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // The same rule as the right-click cancel: a player unit currently executing a power.
            if (isSelected 
                && controller != null 
                && CombatUnit != null 
                && CombatUnit.IsPlayerUnit
                && CombatUnit.State == Combat.CombatUnit.UnitState.Executing)
            {
                AudioController.Play(powerCancelledAudio, 1f, false, AudioController.MixerGroup.UI);

                controller.CancelScheduledPower(CombatUnit);
            }
        }

        private void UpdateMouseCancelPowerButtonState()
        {
            // Shown only when all three hold: allowed, the unit is a player unit executing a
            // power, and the unit's button is highlighted.
            mouseCancelPowerButton?.SetVisible(allowShowingMouseCancelPowerButton && showMouseCancelPowerButtonOnHighlight && mouseButton.IsHighlighted);
        }

        /// <summary>If this Portrait is right-clicked by a mouse, we direct commands 
        /// such as inpsecting the unit or canceling an active power (if the unit is friendly 
        /// and is using a power.)</summary>
        public void UnitRightClicked()
        {
            // Right-click cancels on a non-enemy unit that is executing. Anything else, including
            // an idle own unit, opens the inspector instead.
            if (controller != null && CombatUnit != null)
            {
                if (!CombatUnit.IsEnemyUnit && CombatUnit.State == Combat.CombatUnit.UnitState.Executing)
                {
                    AudioController.Play(powerCancelledAudio, 1f, false, AudioController.MixerGroup.UI);

                    controller.CancelScheduledPower(CombatUnit);
                }
                else
                {
                    controller.Inspect(CombatUnit);
                }
            }
        }

        /// <summary>Selects the unit (if friendly) or targets the enemy.</summary>
        public void UnitSelected()
        {
            if (controller != null && CombatUnit != null)
            {
                controller.Select(CombatUnit);
            }
        }

        public void Highlight(bool doHighlight)
        {
            if (controller != null && CombatUnit != null)
            {
                controller.Highlight(CombatUnit, doHighlight);
            }
        }

        /// <summary>When a mouse is hovering over the power's current-selected icon during combat and 
        /// it's visible (because this player unit has scheduled a power.)</summary>
        public void OnPointerEnterPowerIcon(BaseEventData data)
        {
            // Checked for Executing so that CurrentPowerExecution is read only while a power is
            // scheduled.
            if (controller != null && CombatUnit != null && CombatUnit.State == Combat.CombatUnit.UnitState.Executing)
            {
                controller.InspectHudPower(CombatUnit.CurrentPowerExecution.power);
            }
        }

        /// <summary>When a mouse is hovering over the power's current-selected icon during combat and 
        /// it's visible (because this player unit has scheduled a power,) but the mouse has stopped 
        /// hovering over the icon, so the power can be un-inspected (as the mouse is no longer on it.)</summary>
        public void OnPointerExitPowerIcon(BaseEventData data)
        {
            if (controller != null && CombatUnit != null && CombatUnit.State == Combat.CombatUnit.UnitState.Executing)
            {
                controller.CancelInspectHudPower(CombatUnit.CurrentPowerExecution.power);
            }
        }
    }
}
