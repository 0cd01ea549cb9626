/*
 * Runs the combat interaction HUD: a unit name panel, a vertical list of power buttons, a power
 * detail panel with effect and activation sub-panels, and a details panel for another unit. Each
 * public Display or Hide call runs Init and is then passed to the current ControllerState object.
 * That state plays an animation coroutine on this component and, when the animation ends, usually
 * swaps in the next state through SetState. A newer request cancels the running animation and
 * calls the current state's Revert, which snaps the view to that state's resting layout before the
 * new animation starts. The powers field, filled by ConfigureUnitPowerSelection, ties button
 * order, button positions and pool IDs together for every animation. The navigation flags set by
 * the states decide whether directional input and highlight changes move focus or refresh the
 * power panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using static Peltetix.SRRW.Engine.Power;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{

    /// <summary>
    /// Holds every panel reference and serves as the context for the nested state classes, which
    /// read and write its private fields and call its private configure and animate methods
    /// directly.
    /// </summary>
    public class CombatInteractionController : GameMonoBehaviour
    {
        /// <summary>
        /// Delay between consecutive show or hide steps in the staggered animations. With four
        /// buttons, the last one starts 4 × 0.05 = 0.2 s after the unit name panel is told to show.
        /// </summary>
        private const float SHORT_BEAT = 0.05f;
        /// <summary>
        /// Duration given to SetPosition and to the DOTween tweens when panels slide between the
        /// selection and targeting layouts; a duration of 0 is used elsewhere to snap instantly.
        /// </summary>
        private const float TRANSITION_TIME = 0.2f;

        /// <summary>
        /// Each event starts with an empty handler, so TriggerPowerHighlighted and
        /// TriggerPowerSelected can invoke it without a null check even when nothing has
        /// subscribed.
        /// </summary>
        public event Action<CombatUnitPower> OnPowerHighlighted = (a) => { };
        public event Action<CombatUnitPower> OnPowerSelected = (a) => { };
        public event Action OnDetailsDismissed = () => { };

        /// <summary>
        /// Gap between button slots. Slot i sits at y = 25 − i × verticalSpacing, so with the
        /// default 58 the first three slots are at 25, −33 and −91. The same arithmetic is repeated
        /// in every method that places buttons, and all of them must agree.
        /// </summary>
        [SerializeField]
        private float verticalSpacing = 58f;

        [Header("Unit Name")]

        [SerializeField]
        private AnimatingPanel unitNamePanel;
        [SerializeField]
        private UnitPortrait unitPortrait;
        [SerializeField]
        private TextMeshProUGUI unitNameText;

        [Header("Unit Power Selection")]

        [SerializeField]
        private NavigableButtonGroup powerSelectionButtonGroup;
        /// <summary>
        /// Buttons are obtained keyed by their power's ID, which is how later code finds the button
        /// for powers[i] with Get.
        /// </summary>
        [SerializeField]
        private ObjectPool powerSelectionButtonPool;

        [Header("Power Panel")]

        [SerializeField]
        private AnimatingPanel powerPanel;
        [SerializeField]
        private TextMeshProUGUI powerCategoryText;
        [SerializeField]
        private Image powerIconImage;
        [SerializeField]
        private TextMeshProUGUI powerExecutionText;
        [SerializeField]
        private TextMeshProUGUI powerTargetText;
        [SerializeField]
        private GameObject powerDamageSection;
        [SerializeField]
        private TextMeshProUGUI powerDamageText;
        [SerializeField]
        private GameObject powerArmorDamageSection;
        [SerializeField]
        private TextMeshProUGUI powerArmorDamageText;
        [SerializeField]
        private GameObject powerInterruptDamageSection;
        [SerializeField]
        private TextMeshProUGUI powerInterruptDamageText;
        [SerializeField]
        private GameObject powerEnergyDamageSection;
        [SerializeField]
        private TextMeshProUGUI powerEnergyDamageText;
        [SerializeField]
        private Image powerEnergyIcon;
        [SerializeField]
        private GameObject powerCooldownSection;
        [SerializeField]
        private TextMeshProUGUI powerCooldownText;
        /// <summary>
        /// Hidden template that GetExtraDetailCell clones on demand; clones are parented next to it
        /// and tracked in extraDetailCells.
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI extraDetailCellTemplate;

        [Header("Effect Panel")]

        [SerializeField]
        private CombatEffectPanel combatEffectPanelPrefab;
        [SerializeField]
        private Transform combatEffectPanelContainer;
        [SerializeField]
        private RectTransform combatEffectPanelPosition;

        [Header("Power Activation Cells")]

        [SerializeField]
        private ObjectPool powerActivationCellPool;
        /// <summary>
        /// Powers shown as activation cells for the panel's current power, kept in the same order
        /// and under the same IDs as the cells, so SetPowerPanelState and the targeting transitions
        /// can look each cell up.
        /// </summary>
        private List<Power> powerActivations = new List<Power>();
        /// <summary>
        /// TogglePowerNavigation always writes both flags together. Highlighting gates the power
        /// panel updates in TriggerPowerHighlighted, and navigation gates directional input.
        /// </summary>
        private bool powerHighlightingEnabled = true;
        private bool powerNavigationEnabled = true;

        [Header("Unit Details Panel")]

        [SerializeField]
        private AnimatingPanel unitDetailsPanel;
        [SerializeField]
        private TextMeshProUGUI unitDetailsLevelText;
        [SerializeField]
        private TextMeshProUGUI unitDetailsNameText;
        [SerializeField]
        private TextMeshProUGUI unitDetailsClassText;
        [SerializeField]
        private UnitPortrait unitDetailsPortrait;
        [SerializeField]
        private CombatUnitHUDCombinedHealthBarController combinedHealthBar;
        [SerializeField]
        private GameObject unitDetailsTraitsHeader;
        [SerializeField]
        private ObjectPool unitDetailsTraitsPool;
        [SerializeField]
        private GameObject unitDetailsPowersHeader;
        [SerializeField]
        private ObjectPool unitDetailsPowersPool;
        [SerializeField]
        private GameObject unitDetailsEffectsHeader;
        [SerializeField]
        private ObjectPool unitDetailsEffectsPool;
        /// <summary>
        /// Clones of extraDetailCellTemplate; a clone whose IsActive is false counts as free for
        /// reuse.
        /// </summary>
        private List<TextMeshProUGUI> extraDetailCells = new List<TextMeshProUGUI>();

        /// <summary>
        /// Scene anchors read only for their world position, which is passed to SetPosition to
        /// place panels in each layout.
        /// </summary>
        [Header("Positions")]

        [SerializeField]
        private Transform unitPowerSelectionUnitNamePanel;
        [SerializeField]
        private Transform unitPowerSelectionPowerPanel;
        [SerializeField]
        private Transform unitPowerTargetingUnitNamePanel;
        [SerializeField]
        private Transform unitPowerTargetingUnitPowerSelectionCell;
        [SerializeField]
        private Transform unitPowerTargetingPowerPanel;
        [SerializeField]
        private Transform unitDetailsPowerPanel;

        /// <summary>
        /// Guards Init so its setup runs once, whether Awake or a public Display or Hide call
        /// arrives first.
        /// </summary>
        private bool isInitialized = false;

        /// <summary>
        /// The current state object. Every public Display or Hide request is routed through it, and
        /// it is replaced only by ControllerState.SetState.
        /// </summary>
        private ControllerState controllerState;

        // Currently displayed powers
        private List<CombatUnitPower> powers;
        /// <summary>
        /// Last power reported as highlighted; RefreshPowerButtonGroup returns focus to it while
        /// the pool still holds a button for it.
        /// </summary>
        private CombatUnitPower highlightedPower;

        /// <summary>
        /// Created once in Init from the prefab and reused for every power shown.
        /// </summary>
        private CombatEffectPanel combatEffectPanel;

        private void Awake()
        {
            Init();
        }

        /// <summary>
        /// Idempotent setup. Unity runs Awake only once the GameObject is first active, so each
        /// public entry point also calls Init, which lets an inactive controller be driven before
        /// it has ever been enabled.
        /// </summary>
        private void Init()
        {
            if (isInitialized)
            {
                return;
            }

            // The template itself never shows; only its clones do.
            extraDetailCellTemplate.gameObject.SetActive(false);

            combatEffectPanel = Instantiate(combatEffectPanelPrefab, combatEffectPanelContainer);
            // ignoreLayout stops any layout group on the container from positioning the effect
            // panel, so the position applied on the next line stands.
            combatEffectPanel.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            combatEffectPanel.UpdatePosition(combatEffectPanelPosition);

            // The initial HiddenState is assigned directly rather than through SetState, so its
            // OnEnter, which deactivates the GameObject, does not run here.
            controllerState = new HiddenState(this);

            isInitialized = true;
        }

        /// <summary>
        /// Input handlers are attached only while the component is enabled. Entering HiddenState
        /// deactivates the GameObject, which detaches them through OnDisable until a later
        /// transition reactivates it.
        /// </summary>
        private void OnEnable()
        {
            CombatController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
            CombatController.InputListener.OnDirectionalInput += OnDirectionalInput;
            CombatController.InputListener.OnConfirm += OnConfirm;
        }

        private void OnDisable()
        {
            // While IsGameClosing is true, the handlers stay attached and the input listener is
            // not accessed.
            if (IsGameClosing) return;
            CombatController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
            CombatController.InputListener.OnDirectionalInput -= OnDirectionalInput;
            CombatController.InputListener.OnConfirm -= OnConfirm;
        }

        public void OnInputSchemeChanged(ControllerSupport.GameInputScheme scheme)
        {
        }

        /// <summary>
        /// Directional input moves focus within the button group only while navigation is enabled;
        /// the targeting, execution and details states turn navigation off.
        /// </summary>
        public void OnDirectionalInput(Vector2 input)
        {
           if (powerNavigationEnabled)
            {
                powerSelectionButtonGroup.NavigateTowards(input);
            }
        }

        /// <summary>
        /// Unlike directional input, confirm is not gated by powerNavigationEnabled: it always asks
        /// the group to select its highlighted button.
        /// </summary>
        public void OnConfirm()
        {
            powerSelectionButtonGroup.SelectHighlightedButton();
        }

        /// <summary>
        /// Hide and the Display methods below share one pattern: make sure initialization has run,
        /// then let the current state decide which animation to play and which state follows.
        /// </summary>
        public void Hide()
        {
            Init();

            controllerState.GoToHiddenState(this);
        }

        public void DisplayActiveUnitPowerSelection(CombatUnit unit)
        {
            Init();

            controllerState.GoToActiveUnitPowerSelectionState(this, unit);
        }

        /// <summary>
        /// target is passed on to the new ActiveUnitPowerTargetingState, whose constructor accepts
        /// it but does not store it.
        /// </summary>
        public void DisplayActiveUnitPowerTargeting(CombatUnitPower power, CombatUnit target = null)
        {
            Init();

            controllerState.GoToActiveUnitPowerTargetingState(this, power, target);
        }

        public void DisplayOtherUnitPowerExecution(CombatPowerExecution powerExecution)
        {
            Init();

            controllerState.GoToOtherUnitPowerExecutionState(this, powerExecution);
        }

        public void DisplayOtherUnitDetails(CombatUnit unit)
        {
            Init();

            controllerState.GoToOtherUnitDetailsState(this, unit);
        }

        /// <summary>
        /// While highlighting is enabled, gaining highlight refills the power panel and slides it
        /// in, and losing it slides the panel out. These coroutines run directly on the controller,
        /// outside the state machine's cancellable animation, and do not set IsAnimating.
        /// OnPowerHighlighted fires on every gain, even while highlighting is disabled.
        /// </summary>
        public void TriggerPowerHighlighted(CombatUnitPower power, bool highlighted)
        {
            if (powerHighlightingEnabled)
            {
                if (highlighted)
                {
                    ConfigurePowerPanel(power);
                    StartCoroutine(AnimateInPowerPanel());
                    // Remembered so that RefreshPowerButtonGroup can later put focus back on this
                    // power.
                    highlightedPower = power;
                }
                else
                {
                    StartCoroutine(AnimateOutPowerPanel());
                }
            }

            if (highlighted)
            {
                OnPowerHighlighted(power);
            }
        }

        /// <summary>
        /// Only the selected = true case raises OnPowerSelected; deselection is ignored.
        /// </summary>
        public void TriggerPowerSelected(CombatUnitPower power, bool selected)
        {
            if (selected)
            {
                OnPowerSelected(power);
            }
        }

        private void ConfigureUnitNamePanel(CombatUnit unit)
        {
            unitPortrait.SetPortrait(unit.Unit);
            unitNameText.text = unit.Unit.FullName;
        }

        /// <summary>
        /// Rebuilds the selection buttons and the powers field for unit. Only powers that are not
        /// combo powers get buttons; they are sorted by radialIndex and laid out from the top slot
        /// downward.
        /// </summary>
        private void ConfigureUnitPowerSelection(CombatUnit unit)
        {
            // Clearing releases the previous unit's buttons, so a caller that wants to hide those
            // buttons must do it before this call, while powers still lists their IDs.
            powerSelectionButtonPool.Clear<CombatInteractionPowerSelectionButton>(false);

            powers = new List<CombatUnitPower>();
            List<CombatUnitPower> endurePowers = new List<CombatUnitPower>();
            for (int i = 0, imax = unit.Powers.Count; i < imax; i++)
            {
                CombatUnitPower power = unit.Powers[i];
                // Combo powers never receive a button or a place in powers, whether or not a combo
                // is available.
                if (!power.Power.IsComboPower)
                {
                    powers.Add(power);
                }
                else if (power.Power.IsComboAvailable())
                {
                    endurePowers.Add(power);
                }
            }
            // Buttons follow ascending radialIndex. List.Sort is not stable, so powers with equal
            // radialIndex have no guaranteed relative order.
            powers.Sort((x, y) => x.Power.Power.PowerData.radialIndex.CompareTo(y.Power.Power.PowerData.radialIndex));

            // Each button is spawned at its slot: y = 25 for the first, then lowered by
            // verticalSpacing for each following one.
            Vector3 position = new Vector3(0f, 25f, 0f);
            for (int i = 0, imax = powers.Count; i < imax; i++)
            {
                CombatUnitPower power = powers[i];
                // The power's ID is the pool key. Configure hands the button this controller and
                // its power.
                CombatInteractionPowerSelectionButton powerButton = powerSelectionButtonPool.Obtain<CombatInteractionPowerSelectionButton>(power.ID, position, Quaternion.identity, false);
                powerButton.Configure(this, power);
                position -= Vector3.up * verticalSpacing;
            }
        }

        /// <summary>
        /// Fills every field of the power panel from power.Power and rebuilds its extra detail
        /// lines, effect list and activation cells. Sections whose value is zero are switched off,
        /// so the panel shows only what applies.
        /// </summary>
        private void ConfigurePowerPanel(CombatUnitPower power)
        {
            powerCategoryText.text = power.Power.Power.CategoryName;
            powerIconImage.sprite = GameController.UIAtlasController.GetPowerCategorySprite(power.Power.Power.Category.sprite);
            // ExecutionTime maps to a speed label in bands: 0 is instant, 1 very fast, 2–10 fast,
            // 11–20 normal, 21–28 slow, and anything above is very slow. For example, 15 fails the
            // first three tests and reads normal.
            if (power.Power.ExecutionTime == 0)
            {
                powerExecutionText.text = Game.GetUIString("powerExecutionInstant");
            }
            else if (power.Power.ExecutionTime == 1)
            {
                powerExecutionText.text = Game.GetUIString("powerExecutionVeryFast");
            }
            else if (power.Power.ExecutionTime <= 10)
            {
                powerExecutionText.text = Game.GetUIString("powerExecutionFast");
            }
            else if (power.Power.ExecutionTime <= 20)
            {
                powerExecutionText.text = Game.GetUIString("powerExecutionNormal");
            }
            else if (power.Power.ExecutionTime <= 28)
            {
                powerExecutionText.text = Game.GetUIString("powerExecutionSlow");
            }
            else
            {
                powerExecutionText.text = Game.GetUIString("powerExecutionVerySlow");
            }
            // The target text starts from a label chosen by target kind and hostility, then gains
            // parenthesised qualifiers. Each Other variant shares a case with its base kind and
            // only adds the not-self note. A hostility other than Ally, Enemy or Any, or a target
            // kind outside these cases, leaves the previous text in place.
            switch (power.Power.Target)
            {
                case PowerTarget.Single:
                case PowerTarget.Other:
                    switch (power.Power.Hostility)
                    {
                        case PowerHostility.Ally:
                            powerTargetText.text = Game.GetUIString("powerTargetSingleAlly");
                            break;
                        case PowerHostility.Enemy:
                            powerTargetText.text = Game.GetUIString("powerTargetSingleEnemy");
                            break;
                        case PowerHostility.Any:
                            powerTargetText.text = Game.GetUIString("powerTargetSingleAny");
                            break;
                    }
                    if (power.Power.Target == PowerTarget.Other)
                    {
                        powerTargetText.text += " (" + Game.GetUIString("powerTargetNotSelf") + ")";
                    }
                    // The close-range qualifier is added only to single-target powers that can hit
                    // enemies; an Ally-only power never shows it.
                    if (power.Power.Hostility == PowerHostility.Enemy || power.Power.Hostility == PowerHostility.Any)
                    {
                        if (power.Power.Range == PowerRange.Close)
                        {
                            powerTargetText.text += " (" + Game.GetUIString("powerTargetCloseOnly") + ")";
                        }
                    }
                    break;
                case PowerTarget.Self:
                    powerTargetText.text = Game.GetUIString("powerTargetSelf");
                    break;
                case PowerTarget.AOE:
                case PowerTarget.OtherAOE:
                    switch (power.Power.Hostility)
                    {
                        case PowerHostility.Ally:
                            powerTargetText.text = Game.GetUIString("powerTargetAOEAlly");
                            break;
                        case PowerHostility.Enemy:
                            powerTargetText.text = Game.GetUIString("powerTargetAOEEnemy");
                            break;
                        case PowerHostility.Any:
                            powerTargetText.text = Game.GetUIString("powerTargetAOEAny");
                            break;
                    }
                    if (power.Power.Target == PowerTarget.OtherAOE)
                    {
                        powerTargetText.text += " (" + Game.GetUIString("powerTargetNotSelf") + ")";
                    }
                    break;
                case PowerTarget.Random:
                case PowerTarget.OtherRandom:
                    switch (power.Power.Hostility)
                    {
                        case PowerHostility.Ally:
                            powerTargetText.text = Game.GetUIString("powerTargetRandomAlly");
                            break;
                        case PowerHostility.Enemy:
                            powerTargetText.text = Game.GetUIString("powerTargetRandomEnemy");
                            break;
                        case PowerHostility.Any:
                            powerTargetText.text = Game.GetUIString("powerTargetRandomAny");
                            break;
                    }
                    if (power.Power.Target == PowerTarget.OtherRandom)
                    {
                        powerTargetText.text += " (" + Game.GetUIString("powerTargetNotSelf") + ")";
                    }
                    break;
            }
            // Damage values are percentages of the unit's Damage stat. With Damage 40 and
            // DamageMin = DamageMax = 150, one hit is 40 × 150 × 0.01 = 60. With NumAttacks 3, the
            // text shows the total 180 above a smaller line reading (60x3). The {0:0} format
            // rounds to whole numbers for display.
            if (power.Power.DamageMax > 0f)
            {
                if (power.Power.DamageMin == power.Power.DamageMax)
                {
                    float unitDamage = power.Power.Unit.Damage * power.Power.DamageMin * 0.01f;
                    if (power.Power.NumAttacks > 1)
                    {
                        powerDamageText.text = string.Format("{0:0}\n<size=70%><color=#AFF6B2AA>({1:0}x{2})</color></size>", unitDamage * power.Power.NumAttacks, unitDamage, power.Power.NumAttacks);
                    }
                    else
                    {
                        powerDamageText.text = unitDamage.ToString("0");
                    }
                }
                else
                {
                    // The range form scales min and max the same way. With several attacks, both
                    // totals and per-hit bounds are shown: Damage 40, 100–150 % and 2 attacks
                    // gives 80-120 above (40-60 x2).
                    float unitMinDamage = power.Power.Unit.Damage * power.Power.DamageMin * 0.01f;
                    float unitMaxDamage = power.Power.Unit.Damage * power.Power.DamageMax * 0.01f;
                    if (power.Power.NumAttacks > 1)
                    {
                        powerDamageText.text = string.Format("{0:0}-{1:0}\n<size=70%><color=#AFF6B2AA>({2:0}-{3:0} x{4})</color></size>", unitMinDamage * power.Power.NumAttacks, unitMaxDamage * power.Power.NumAttacks, unitMinDamage, unitMaxDamage, power.Power.NumAttacks);
                    }
                    else
                    {
                        powerDamageText.text = string.Format("{0:0}-{1:0}", unitMinDamage, unitMaxDamage);
                    }
                }
                powerDamageSection.SetActive(true);
            }
            else
            {
                powerDamageSection.SetActive(false);
            }
            // Armor and interrupt damage are shown as raw values without the percentage scaling,
            // and only when the minimum is positive; equal min and max show a single number.
            if (power.Power.ArmorDamageMin > 0f)
            {
                if (power.Power.ArmorDamageMin == power.Power.ArmorDamageMax)
                {
                    powerArmorDamageText.text = power.Power.ArmorDamageMin.ToString();
                }
                else
                {
                    powerArmorDamageText.text = power.Power.ArmorDamageMin.ToString() + "-" + power.Power.ArmorDamageMax.ToString();
                }
                powerArmorDamageSection.SetActive(true);
            }
            else
            {
                powerArmorDamageSection.SetActive(false);
            }
            if (power.Power.InterruptDamageMin > 0f)
            {
                if (power.Power.InterruptDamageMin == power.Power.InterruptDamageMax)
                {
                    powerInterruptDamageText.text = power.Power.InterruptDamageMin.ToString();
                }
                else
                {
                    powerInterruptDamageText.text = power.Power.InterruptDamageMin.ToString() + "-" + power.Power.InterruptDamageMax.ToString();
                }
                powerInterruptDamageSection.SetActive(true);
            }
            else
            {
                powerInterruptDamageSection.SetActive(false);
            }
            // Absolute energy damage takes precedence over percent, so only one is shown. A
            // positive amount gets an explicit +, while a negative one keeps its own minus from
            // the int conversion, which truncates toward zero: −12.7 shows −12, and a percent of
            // 25 shows +25%.
            float energyAmount = 0f;
            string energyAmountText = string.Empty;
            string energyAmountSuffix = string.Empty;
            if (power.Power.EnergyDamageAbsolute != 0f)
            {
                energyAmountText = power.Power.EnergyDamageAbsolute > 0f ? "+" : string.Empty;
                energyAmount = power.Power.EnergyDamageAbsolute;
            }
            else if (power.Power.EnergyDamagePercent != 0f)
            {
                energyAmountText = power.Power.EnergyDamagePercent > 0f ? "+" : string.Empty;
                energyAmount = power.Power.EnergyDamagePercent;
                energyAmountSuffix = "%";
            }
            // The energy section is shown exactly when one of the two energy damage fields was
            // non-zero.
            powerEnergyDamageSection.SetActive(energyAmount != 0f);
            if (energyAmount != 0f)
            {
                Color c = Color.white;
                // The energy icon is tinted with the energy type's HTML colour string and given
                // that type's sprite.
                ColorUtility.TryParseHtmlString(power.Power.EnergyType.colour, out c);
                powerEnergyDamageText.text = string.Format("{0}{1}{2}", energyAmountText, (int)energyAmount, energyAmountSuffix);
                powerEnergyIcon.color = c;
                powerEnergyIcon.sprite = UIAtlasController.GetEnergySprite(power.Power.EnergyType.icon);
            }
            // Execution and cooldown times are added, then exact multiples of 60 are stepped down
            // by one before flooring the division, which yields ceil(total / 60) − 1. For example,
            // 30 + 90 = 120 becomes 119 and shows 1; a total of 121 shows 2; and 50 + 10 = 60
            // shows 0.
            if (power.Power.CooldownTime > 0)
            {
                int cooldown = power.Power.ExecutionTime + power.Power.CooldownTime;
                if (cooldown % 60 == 0) cooldown--;
                cooldown = Mathf.FloorToInt(cooldown / 60f);
                powerCooldownText.text = Tools.GetPooledStringFromInt(cooldown);
                powerCooldownSection.SetActive(true);
            }
            else
            {
                powerCooldownSection.SetActive(false);
            }

            // Every extra detail line is released before refilling, so lines from the previously
            // shown power don't linger; each GetExtraDetailCell call below claims one free line.
            DisableAllExtraDetailCells();
            if (power.Power.ShieldDamageModPercent > 0f)
            {
                GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerShieldModPercent"), power.Power.ShieldDamageModPercent);
            }
            // Percent armor piercing takes precedence over absolute, so at most one piercing line
            // appears.
            if (power.Power.ArmorPiercingPercent > 0f)
            {
                GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerArmorPiercingPercentAmount"), ((int)power.Power.ArmorPiercingPercent).ToString());
            }
            else if (power.Power.ArmorPiercingAbsolute > 0f)
            {
                GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerArmorPiercingAbsoluteAmount"), ((int)power.Power.ArmorPiercingAbsolute).ToString());
            }
            // The lines from here on appear only for amounts of at least 1 and show them truncated
            // to integers, so 0.6 shows nothing and 2.9 shows 2.
            float timeDamage = power.Power.TimeDamage;
            if (timeDamage >= 1f)
            {
                GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerDelayAmount"), ((int)timeDamage).ToString());
            }
            float timeBoost = power.Power.TimeBoost;
            if (timeBoost >= 1f)
            {
                GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerHastenAmount"), ((int)timeBoost).ToString());
            }
            // Adds one line for each elemental type whose damage reaches 1, in ElementalTypes
            // order.
            for (int i = 0, imax = power.Power.ElementalTypes.Count; i < imax; i++)
            {
                ElementalType elementalType = power.Power.ElementalTypes[i];
                float elementalDamage = power.Power.GetElementalDamage(elementalType);
                if (elementalDamage >= 1f)
                {
                    GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerElementalDamageAmount"), ((int)elementalDamage).ToString(), elementalType.Name);
                }
            }
            float armorGain = power.Power.ArmorGain;
            if (armorGain >= 1f)
            {
                GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerArmorGainAmount"), ((int)armorGain).ToString());
            }
            float shieldGain = power.Power.ShieldGain;
            if (shieldGain >= 1f)
            {
                GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerShieldRestoreAmount"), ((int)shieldGain).ToString());
            }
            float heal = power.Power.Heal;
            if (heal >= 1f)
            {
                GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerHealAmount"), ((int)heal).ToString());
            }
            // Energy gain also prefers the absolute figure over the percent one, and any non-zero
            // value produces a line, negative values included.
            if (power.Power.EnergyGainAbsolute != 0f)
            {
                GetExtraDetailCell().text = string.Format("Restores {0} {1}", (int)power.Power.EnergyGainAbsolute, power.Power.EnergyTargetType.name);
            }
            else if (power.Power.EnergyGainPercent != 0f)
            {
                GetExtraDetailCell().text = string.Format("Restores {0}% {1}", (int)power.Power.EnergyGainPercent, power.Power.EnergyTargetType.name);
            }

            // The single effect panel is reused for every power and is only hidden when the power
            // applies no effects.
            if (power.Power.EffectsApplied.Count > 0)
            {
                combatEffectPanel.ShowEffects(power.Power.EffectsApplied);
                combatEffectPanel.SetVisible(true);
            }
            else
            {
                combatEffectPanel.SetVisible(false);
            }

            // Activation cells are recreated from scratch and powerActivations is replaced in
            // step, because SetPowerPanelState and the targeting transitions fetch cells by the
            // IDs stored there.
            powerActivationCellPool.Clear<CombatInteractionPowerActivationCell>();
            powerActivations = new List<Power>();
            for (int i = 0, imax = power.Power.ActivatesPowersOnUse.Count; i < imax; i++)
            {
                Power activatePower = power.Power.ActivatesPowersOnUse[i];
                powerActivationCellPool.Obtain<CombatInteractionPowerActivationCell>(activatePower.ID).Configure(activatePower);
                powerActivations.Add(activatePower);
            }
        }

        /// <summary>
        /// Switches the power panel between its expanded and collapsed forms. The effect panel is
        /// always updated. When includeVisual is true, the activation cells are also snapped
        /// instantly, with any running tweens killed first; when it is false, the caller tweens the
        /// cells itself.
        /// </summary>
        private void SetPowerPanelState(bool collapsed, bool includeVisual)
        {
            combatEffectPanel.ShowMinimized(collapsed);

            if (includeVisual)
            {
                for (int i = 0, imax = powerActivations.Count; i < imax; i++)
                {
                    Power power = powerActivations[i];
                    CombatInteractionPowerActivationCell cell = powerActivationCellPool.Get<CombatInteractionPowerActivationCell>(power.ID);
                    // DOKill stops any tween still moving these targets, so it cannot overwrite
                    // the values set just below.
                    cell.labelText.DOKill();
                    cell.nameRect.DOKill();
                    cell.cellRect.DOKill();
                    cell.labelText.alpha = collapsed ? 0f : 1f;
                    cell.nameRect.anchoredPosition = collapsed ? cell.collapsedName.anchoredPosition : cell.expandedName.anchoredPosition;
                    cell.cellRect.sizeDelta = collapsed ? cell.collapsedCell.sizeDelta : cell.expandedCell.sizeDelta;

                }
            }
        }

        /// <summary>
        /// Shows the unit name panel, then each button SHORT_BEAT after the previous one, and
        /// finishes only when all of them have stopped animating. powers must already hold the
        /// buttons built by ConfigureUnitPowerSelection.
        /// </summary>
        private IEnumerator AnimateInUnitPowerSelection()
        {
            // Set starting position of the unit name panel and animate in.
            unitNamePanel.SetPosition(unitPowerSelectionUnitNamePanel.position, 0f, false, Ease.OutQuad);
            unitNamePanel.SetVisible(true);

            yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT);

            // Uses the same slot arithmetic as ConfigureUnitPowerSelection, so each button
            // animates to the slot it was spawned at.
            Vector3 position = new Vector3(0f, 25f, 0f);

            // Set starting position of the first power selection and animate it in.
            if (powers.Count > 0)
            {
                CombatInteractionPowerSelectionButton powerButton;
                powerButton = powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[0].ID);
                powerButton.VisibilityControlPanel.SetPosition(position, 0f, true, Ease.OutQuad);
                powerButton.SetVisible(true);

                // Set starting position of the subsequent power selections, staggering their animations.
                position -= Vector3.up * verticalSpacing;
                for (int i = 1, imax = powers.Count; i < imax; i++)
                {
                    yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT);
                    powerButton = powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID);
                    powerButton.VisibilityControlPanel.SetPosition(position, 0f, true, Ease.OutQuad);
                    powerButton.SetVisible(true);
                    position -= Vector3.up * verticalSpacing;
                }
            }

            // The power panel layout is expanded before focus is restored, since this view always
            // shows cells in their expanded form.
            SetPowerPanelState(false, true);

            RefreshPowerButtonGroup();

            // Wait until the unit name panel is done animating in.
            while (unitNamePanel.IsAnimatingInOrOut)
            {
                yield return null;
            }

            // Wait until the power selections are done animating in.
            bool powerSelectionButtonsAnimatingInOrOut = true;
            // Polling pattern used throughout: scan the buttons, and on finding one still
            // animating, wait a frame and rescan from the start. The loop ends after a full pass
            // finds none animating, and right away when powers is empty.
            while (powerSelectionButtonsAnimatingInOrOut)
            {
                powerSelectionButtonsAnimatingInOrOut = false;
                for (int i = 0, imax = powers.Count; i < imax; i++)
                {
                    if (powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID).VisibilityControlPanel.IsAnimatingInOrOut)
                    {
                        powerSelectionButtonsAnimatingInOrOut = true;
                        yield return null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of AnimateInUnitPowerSelection: hides the name panel, then each button SHORT_BEAT
        /// apart, and waits until all of them have finished.
        /// </summary>
        private IEnumerator AnimateOutUnitPowerSelection()
        {
            // Animate out the unit name panel.
            unitNamePanel.SetVisible(false);

            yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT);

            // Animate out the first power selection and stagger the animations of the rest.
            if (powers.Count > 0)
            {
                powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[0].ID).SetVisible(false);
                for (int i = 1, imax = powers.Count; i < imax; i++)
                {
                    yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT);
                    powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID).SetVisible(false);
                }
            }

            // Wait until the unit name panel is done animating out.
            while (unitNamePanel.IsAnimatingInOrOut)
            {
                yield return null;
            }

            // Wait until the power selections are done animating out.
            bool powerSelectionButtonsAnimatingInOrOut = true;
            while (powerSelectionButtonsAnimatingInOrOut)
            {
                powerSelectionButtonsAnimatingInOrOut = false;
                for (int i = 0, imax = powers.Count; i < imax; i++)
                {
                    if (powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID).VisibilityControlPanel.IsAnimatingInOrOut)
                    {
                        powerSelectionButtonsAnimatingInOrOut = true;
                        yield return null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Snaps the power panel to its selection-layout anchor and shows it. Only highlight
        /// changes use this; the state transitions place the panel themselves.
        /// </summary>
        private IEnumerator AnimateInPowerPanel()
        {
            powerPanel.SetPosition(unitPowerSelectionPowerPanel.position, 0f, false, Ease.OutQuad);
            powerPanel.SetVisible(true);

            while (powerPanel.IsAnimatingInOrOut)
            {
                yield return null;
            }
        }

        private IEnumerator AnimateOutPowerPanel()
        {
            powerPanel.SetVisible(false);

            while (powerPanel.IsAnimatingInOrOut)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Turns an already shown selection layout into the targeting layout. The name and power
        /// panels slide to their targeting anchors, the chosen button slides into the single
        /// targeting slot, the other buttons hide, and the activation cells tween to their
        /// collapsed look. The wait reads the chosen button, so power is expected to be one of the
        /// displayed powers.
        /// </summary>
        private IEnumerator AnimateToUnitPowerTargeting(CombatUnitPower power)
        {
            unitNamePanel.SetPosition(unitPowerTargetingUnitNamePanel.position, TRANSITION_TIME, false, Ease.OutSine);
            powerPanel.SetPosition(unitPowerTargetingPowerPanel.position, TRANSITION_TIME, false, Ease.InSine);

            CombatUnitPower p = power;
            CombatInteractionPowerSelectionButton powerButton = null;
            for (int i = 0, imax = powers.Count; i < imax; i++)
            {
                CombatInteractionPowerSelectionButton cell = powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID);
                if (powers[i] == p)
                {
                    // Only the chosen button moves; the other buttons are hidden where they stand.
                    cell.VisibilityControlPanel.SetPosition(unitPowerTargetingUnitPowerSelectionCell.position, TRANSITION_TIME, false, Ease.OutSine);
                    powerButton = cell;
                }
                else
                {
                    cell.SetVisible(false);
                }
            }
            // Focus moves to the chosen button directly; the navigation flag gates only
            // directional input, not this call.
            NavigateToPowerButton(power);

            // Collapses only the effect panel here, because the loop below tweens the cells
            // instead of snapping them.
            SetPowerPanelState(true, false);

            // tweeners stays null when there are no activation cells, and the final tween wait is
            // then skipped.
            List<Tweener> tweeners = null;
            for (int i = 0, imax = powerActivations.Count; i < imax; i++)
            {
                tweeners = new List<Tweener>();
                Power powerActivation = powerActivations[i];
                CombatInteractionPowerActivationCell cell = powerActivationCellPool.Get<CombatInteractionPowerActivationCell>(powerActivation.ID);

                // Killing before each new tween keeps an earlier expand or collapse tween from
                // competing with this one.
                cell.labelText.DOKill();
                tweeners.Add(cell.labelText.DOFade(0f, TRANSITION_TIME).SetEase(Ease.Linear));

                cell.nameRect.DOKill();
                tweeners.Add(cell.nameRect.DOAnchorPos(cell.collapsedName.anchoredPosition, TRANSITION_TIME).SetEase(Ease.OutSine));

                cell.cellRect.DOKill();
                tweeners.Add(cell.cellRect.DOSizeDelta(cell.collapsedCell.sizeDelta, TRANSITION_TIME).SetEase(Ease.InSine));
            }

            while (unitNamePanel.IsAnimatingInOrOut || powerPanel.IsAnimatingInOrOut || powerButton.VisibilityControlPanel.IsAnimatingInOrOut) yield return null;
            // Waits until no tween in tweeners reports IsPlaying, using the same
            // rescan-after-one-frame pattern as the button waits.
            bool tweenersPlaying = true;
            while (tweenersPlaying && tweeners != null)
            {
                tweenersPlaying = false;
                for (int i = 0, imax = tweeners.Count; i < imax; i++)
                {
                    if (tweeners[i].IsPlaying())
                    {
                        tweenersPlaying = true;
                        yield return null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reverse of AnimateToUnitPowerTargeting for the same unit. The chosen button slides back
        /// to its list slot over TRANSITION_TIME, the other buttons snap to their slots and animate
        /// in, and the activation cells tween back to their expanded look.
        /// </summary>
        private IEnumerator AnimateFromPowerTargeting(CombatUnitPower power)
        {
            unitNamePanel.SetPosition(unitPowerSelectionUnitNamePanel.position, TRANSITION_TIME, false, Ease.InSine);
            powerPanel.SetPosition(unitPowerSelectionPowerPanel.position, TRANSITION_TIME, false, Ease.OutSine);

            CombatUnitPower p = power;
            Vector3 position = new Vector3(0f, 25f, 0f);
            for (int i = 0, imax = powers.Count; i < imax; i++)
            {
                CombatInteractionPowerSelectionButton cell = powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID);
                if (powers[i] == p)
                {
                    cell.VisibilityControlPanel.SetPosition(position, TRANSITION_TIME, true, Ease.InSine);
                }
                else
                {
                    // The other buttons are snapped to their list slot before being shown, so they
                    // appear at the position the stagger layout expects.
                    cell.VisibilityControlPanel.SetPosition(position, 0f, true, Ease.OutQuad);
                    cell.SetVisible(true);
                }
                position -= Vector3.up * verticalSpacing;
            }

            // collapsed = false expands the effect panel at once; the loop below tweens the cells.
            SetPowerPanelState(false, false);

            List<Tweener> tweeners = null;
            for (int i = 0, imax = powerActivations.Count; i < imax; i++)
            {
                tweeners = new List<Tweener>();
                Power powerActivation = powerActivations[i];
                CombatInteractionPowerActivationCell cell = powerActivationCellPool.Get<CombatInteractionPowerActivationCell>(powerActivation.ID);

                cell.labelText.DOKill();
                tweeners.Add(cell.labelText.DOFade(1f, TRANSITION_TIME).SetEase(Ease.Linear));

                cell.nameRect.DOKill();
                tweeners.Add(cell.nameRect.DOAnchorPos(cell.expandedName.anchoredPosition, TRANSITION_TIME).SetEase(Ease.InSine));

                cell.cellRect.DOKill();
                tweeners.Add(cell.cellRect.DOSizeDelta(cell.expandedCell.sizeDelta, TRANSITION_TIME).SetEase(Ease.OutSine));
            }

            while (unitNamePanel.IsAnimatingInOrOut || powerPanel.IsAnimatingInOrOut) yield return null;

            // Wait until the power selections are done animating in.
            bool powerSelectionButtonsAnimatingInOrOut = true;
            while (powerSelectionButtonsAnimatingInOrOut)
            {
                powerSelectionButtonsAnimatingInOrOut = false;
                for (int i = 0, imax = powers.Count; i < imax; i++)
                {
                    if (powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID).VisibilityControlPanel.IsAnimatingInOrOut)
                    {
                        powerSelectionButtonsAnimatingInOrOut = true;
                        yield return null;
                        break;
                    }
                }
            }

            bool tweenersPlaying = true;
            while (tweenersPlaying && tweeners != null)
            {
                tweenersPlaying = false;
                for (int i = 0, imax = tweeners.Count; i < imax; i++)
                {
                    if (tweeners[i].IsPlaying())
                    {
                        tweenersPlaying = true;
                        yield return null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Hides the name panel, the power panel and every button at once, without staggering, and
        /// waits for all of them to finish.
        /// </summary>
        private IEnumerator AnimateOutPowerTargeting(CombatUnitPower power)
        {
            unitNamePanel.SetVisible(false);
            powerPanel.SetVisible(false);
            for (int i = 0, imax = powers.Count; i < imax; i++)
            {
                powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID).SetVisible(false);
            }

            while (unitNamePanel.IsAnimatingInOrOut || powerPanel.IsAnimatingInOrOut) yield return null;

            bool powerSelectionButtonsAnimatingInOrOut = true;
            while (powerSelectionButtonsAnimatingInOrOut)
            {
                powerSelectionButtonsAnimatingInOrOut = false;
                for (int i = 0, imax = powers.Count; i < imax; i++)
                {
                    if (powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID).VisibilityControlPanel.IsAnimatingInOrOut)
                    {
                        powerSelectionButtonsAnimatingInOrOut = true;
                        yield return null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the targeting layout without slides. The panels and the chosen button snap to
        /// their targeting anchors and show, the other buttons are hidden instantly and parked at
        /// their list slots, and the activation cells are snapped collapsed. The buttons in powers
        /// and the power panel must already be configured.
        /// </summary>
        private IEnumerator AnimateInPowerTargeting(CombatUnitPower power)
        {
            unitNamePanel.SetPosition(unitPowerTargetingUnitNamePanel.position, 0f, false, Ease.OutQuad);
            unitNamePanel.SetVisible(true);

            SetPowerPanelState(true, true);

            powerPanel.SetPosition(unitPowerTargetingPowerPanel.position, 0f, false, Ease.OutQuad);
            powerPanel.SetVisible(true);

            CombatUnitPower p = power;
            Vector3 position = new Vector3(0f, 25f, 0f);
            for (int i = 0, imax = powers.Count; i < imax; i++)
            {
                CombatInteractionPowerSelectionButton cell = powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID);
                if (powers[i] == p)
                {
                    // The chosen button goes straight to the targeting slot. The others are parked
                    // at their list slots, which AnimateFromPowerTargeting sets again before
                    // bringing them in.
                    cell.VisibilityControlPanel.SetPosition(unitPowerTargetingUnitPowerSelectionCell.position, 0f, false, Ease.OutQuad);
                    cell.VisibilityControlPanel.SetVisible(true);
                }
                else
                {
                    cell.VisibilityControlPanel.SetVisible(false, 0f);
                    cell.VisibilityControlPanel.SetPosition(position, 0f, false, Ease.OutQuad);
                }
                position -= Vector3.up * verticalSpacing;
            }
            NavigateToPowerButton(power);

            while (unitNamePanel.IsAnimatingInOrOut || powerPanel.IsAnimatingInOrOut) yield return null;
            bool powerSelectionButtonsAnimatingInOrOut = true;
            while (powerSelectionButtonsAnimatingInOrOut)
            {
                powerSelectionButtonsAnimatingInOrOut = false;
                for (int i = 0, imax = powers.Count; i < imax; i++)
                {
                    if (powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[i].ID).VisibilityControlPanel.IsAnimatingInOrOut)
                    {
                        powerSelectionButtonsAnimatingInOrOut = true;
                        yield return null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the unit details panel. The power panel appears at its details anchor only while
        /// the unit is executing, the same condition under which the callers configure it.
        /// </summary>
        private IEnumerator AnimateInUnitDetails(CombatUnit unit)
        {
            unitDetailsPanel.SetVisible(true);

            SetPowerPanelState(false, true);
            powerPanel.SetPosition(unitDetailsPowerPanel.position, 0f, false, Ease.OutQuad);
            powerPanel.SetVisible(unit.State == CombatUnit.UnitState.Executing);

            while (unitDetailsPanel.IsAnimatingInOrOut || powerPanel.IsAnimatingInOrOut) yield return null;
        }

        private IEnumerator AnimateOutUnitDetails(CombatUnit unit)
        {
            unitDetailsPanel.SetVisible(false);
            powerPanel.SetVisible(false);

            while (unitDetailsPanel.IsAnimatingInOrOut || powerPanel.IsAnimatingInOrOut) yield return null;
        }

        /// <summary>
        /// Fills the details panel for any unit: header texts, portrait and health bar first, then
        /// three pooled lists. Each list's header is shown only when that list has entries.
        /// </summary>
        public void ConfigureUnitDetails(CombatUnit unit)
        {
            unitDetailsLevelText.text = Tools.GetPooledStringFromInt(unit.Unit.CurrentLevel);
            unitDetailsNameText.text = unit.Unit.FullName;
            unitDetailsClassText.text = unit.Unit.UnitClassName;

            unitDetailsPortrait.SetPortrait(unit.Unit);
            combinedHealthBar.SetCombatUnit(unit, false);

            // showHeader becomes true on the first trait that isn't hidden, so a unit with only
            // hidden traits gets no traits header.
            bool showHeader = false;

            unitDetailsTraitsPool.Clear<CombatInteractionDetailsTraitCell>();
            for (int i = 0, imax = unit.Unit.Traits.Count; i < imax; i++)
            {
                if (!unit.Unit.Traits[i].Trait.TraitData.hidden)
                {
                    // Trait cells are obtained without an ID key, unlike the power cells below.
                    unitDetailsTraitsPool.Obtain<CombatInteractionDetailsTraitCell>().Configure(unit.Unit.Traits[i]);
                    showHeader = true;
                }
            }
            unitDetailsTraitsHeader.SetActive(showHeader);

            // This local list shadows the powers field, so the details view leaves the selection
            // buttons and their order untouched. Powers marked hideFromUI are skipped before the
            // combo split.
            List<CombatUnitPower> powers = new List<CombatUnitPower>();
            List<CombatUnitPower> endurePowers = new List<CombatUnitPower>();
            for (int i = 0, imax = unit.Powers.Count; i < imax; i++)
            {
                CombatUnitPower power = unit.Powers[i];

                if (power.Power.Power.PowerData.hideFromUI)
                    continue;

                if (!power.Power.IsComboPower)
                {
                    powers.Add(power);
                }
                else if (power.Power.IsComboAvailable())
                {
                    endurePowers.Add(power);
                }
            }
            powers.Sort((x, y) => x.Power.Power.PowerData.radialIndex.CompareTo(y.Power.Power.PowerData.radialIndex));
            // The executing power is highlighted in the list. When that power is itself hidden
            // from the UI, a listed power with the same Name stands in for it. A match in
            // endurePowers replaces one found in powers, and when nothing matches, no cell is
            // highlighted.
            CombatUnitPower executePower = unit.State == CombatUnit.UnitState.Executing ? unit.CurrentPowerExecution.power : null;
            if (executePower != null && executePower.Power.Power.PowerData.hideFromUI)
            {
                CombatUnitPower matchingPower = null;
                for (int i = 0, imax = powers.Count; i < imax; i++)
                {
                    if (powers[i].Power.Power.Name == executePower.Power.Power.Name)
                    {
                        matchingPower = powers[i];
                        break;
                    }
                }
                for (int i = 0, imax = endurePowers.Count; i < imax; i++)
                {
                    if (endurePowers[i].Power.Power.Name == executePower.Power.Power.Name)
                    {
                        matchingPower = endurePowers[i];
                        break;
                    }
                }
                executePower = matchingPower;
            }

            unitDetailsPowersHeader.SetActive(powers.Count > 0);
            unitDetailsPowersPool.Clear<CombatInteractionDetailsPowerCell>();
            for (int i = 0, imax = powers.Count; i < imax; i++)
            {
                CombatInteractionDetailsPowerCell cell = unitDetailsPowersPool.Obtain<CombatInteractionDetailsPowerCell>(powers[i].ID);
                cell.Configure(powers[i]);
                cell.SetHighlighted(powers[i] == executePower);
            }

            unitDetailsEffectsHeader.SetActive(unit.Effects.Count > 0);
            // Effect cells are rebuilt in the order of the unit's own Effects list.
            unitDetailsEffectsPool.Clear<CombatEffectPanelCell>();
            for (int i = 0, imax = unit.Effects.Count; i < imax; i++)
            {
                unitDetailsEffectsPool.Obtain<CombatEffectPanelCell>().UpdateView(unit.Effects[i]);
            }
        }

        /// <summary>
        /// Lets the button group pick up the current buttons. Unless the scheme is keyboard and
        /// mouse, it then puts focus on the last highlighted power or on the first button. The
        /// Count check matters because NavigateToPowerButton falls back to powers[0].
        /// </summary>
        private void RefreshPowerButtonGroup()
        {
            powerSelectionButtonGroup.RefreshButtonList();
            if (CombatController.InputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
            {
                if (powers.Count > 0)
                    NavigateToPowerButton(highlightedPower);
            }
        }

        /// <summary>
        /// Picks power's button when power is not a combo power and the pool holds a button with
        /// its ID; otherwise picks the button of the first listed power. A highlightedPower whose
        /// ID is not in the pool therefore lands on the first button.
        /// </summary>
        private void NavigateToPowerButton(CombatUnitPower power)
        {
            NavigableButton target = null;
            if (power != null && !power.Power.IsComboPower && powerSelectionButtonPool.Contains(power.ID))
            {
                target = powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(power.ID);
            }

            if (target == null)
            {
                target = powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(powers[0].ID);
            }

            powerSelectionButtonGroup.NavigateTo(target);
        }

        /// <summary>
        /// Both flags move together. Callers are the transitions and the OnEnter, OnExit and Revert
        /// hooks of the states.
        /// </summary>
        private void TogglePowerNavigation(bool toggle)
        {
            powerHighlightingEnabled = toggle;
            powerNavigationEnabled = toggle;
        }

        /// <summary>
        /// Deactivating every line marks it as free for GetExtraDetailCell; the list itself only
        /// grows.
        /// </summary>
        private void DisableAllExtraDetailCells()
        {
            for (int i = 0, imax = extraDetailCells.Count; i < imax; i++)
            {
                extraDetailCells[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns the first line for which IsActive is false, after activating it, or clones the
        /// template when every line is in use.
        /// </summary>
        private TextMeshProUGUI GetExtraDetailCell()
        {
            for (int i = 0, imax = extraDetailCells.Count; i < imax; i++)
            {
                if (!extraDetailCells[i].IsActive())
                {
                    extraDetailCells[i].gameObject.SetActive(true);
                    return extraDetailCells[i];
                }
            }
            TextMeshProUGUI detailCell = Instantiate(extraDetailCellTemplate, extraDetailCellTemplate.transform.parent);
            extraDetailCells.Add(detailCell);
            detailCell.gameObject.SetActive(true);
            return detailCell;
        }

        /// <summary>
        /// Resting state while nothing is shown. Each transition out reactivates the GameObject
        /// before starting the animation, since Unity cannot start a coroutine on an inactive
        /// object. It then configures the target view from scratch and enters the new state once
        /// the show animation ends.
        /// </summary>
        private class HiddenState : ControllerState
        {
            public HiddenState(CombatInteractionController controller) : base(controller)
            {
            }

            /// <summary>
            /// Acts only while a show animation is in flight: it cancels that animation, which runs
            /// Revert to hide everything, and deactivates the object. The state object stays
            /// HiddenState, because the animation never reached SetState.
            /// </summary>
            public override void GoToHiddenState(CombatInteractionController controller)
            {
                if (!IsAnimating)
                {
                    return;
                }

                CancelCurrentAnimation();
                controller.gameObject.SetActive(false);
            }

            public override void GoToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                controller.gameObject.SetActive(true);
                PlayAnimation(AnimateToActiveUnitPowerSelectionState(controller, unit));
            }

            /// <summary>
            /// Configuration runs before the first yield, so the buttons already exist by the time
            /// the animation looks them up.
            /// </summary>
            private IEnumerator AnimateToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                controller.ConfigureUnitNamePanel(unit);
                controller.ConfigureUnitPowerSelection(unit);

                IEnumerator animation = controller.AnimateInUnitPowerSelection();
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                // The new state is entered only after the show animation finishes, so a request
                // arriving earlier is still handled by this HiddenState.
                SetState(new ActiveUnitPowerSelectionState(controller, unit));
            }

            public override void GoToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                controller.gameObject.SetActive(true);
                PlayAnimation(AnimateToActiveUnitPowerTargetingState(controller, power, target));
            }

            private IEnumerator AnimateToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                // Every view takes its unit from the power itself, so the name panel and buttons
                // belong to whichever unit owns the power.
                controller.ConfigureUnitNamePanel(power.Unit);
                controller.ConfigureUnitPowerSelection(power.Unit);
                controller.ConfigurePowerPanel(power);
                // Navigation is disabled here as well as in ActiveUnitPowerTargetingState.OnEnter,
                // so directional input is blocked during the show animation too.
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateInPowerTargeting(power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new ActiveUnitPowerTargetingState(controller, power, target));
            }

            public override void GoToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                controller.gameObject.SetActive(true);
                PlayAnimation(AnimateToOtherUnitPowerExecutionState(controller, powerExecution));
            }

            private IEnumerator AnimateToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                controller.ConfigureUnitNamePanel(powerExecution.power.Unit);
                controller.ConfigureUnitPowerSelection(powerExecution.power.Unit);
                controller.ConfigurePowerPanel(powerExecution.power);
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateInPowerTargeting(powerExecution.power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new OtherUnitPowerExecutionState(controller, powerExecution));
            }

            public override void GoToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                controller.gameObject.SetActive(true);
                PlayAnimation(AnimateToOtherUnitDetailsState(controller, unit));
            }

            private IEnumerator AnimateToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                controller.ConfigureUnitDetails(unit);
                // The power panel is filled only for an executing unit, the same condition
                // AnimateInUnitDetails uses to show it.
                if (unit.State == CombatUnit.UnitState.Executing)
                {
                    controller.ConfigurePowerPanel(unit.CurrentPowerExecution.power);
                }
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateInUnitDetails(unit);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new OtherUnitDetailsState(controller, unit));
            }

            /// <summary>
            /// Deactivating the controller also runs OnDisable, which detaches the input handlers
            /// until the next transition reactivates the object.
            /// </summary>
            protected override void OnEnter()
            {
                controller.gameObject.SetActive(false);
            }

            /// <summary>
            /// Undoes a cancelled show animation: hides all panels and the current buttons
            /// instantly and turns navigation back on, so the controller looks as if nothing had
            /// been shown.
            /// </summary>
            protected override void Revert()
            {
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                controller.unitDetailsPanel.SetVisible(false, 0f);

                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.TogglePowerNavigation(true);
            }
        }

        /// <summary>
        /// State while the active unit's buttons are shown and navigable; unit records which unit's
        /// buttons these are.
        /// </summary>
        private class ActiveUnitPowerSelectionState : ControllerState
        {
            private CombatUnit unit;

            public ActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit) : base(controller)
            {
                this.unit = unit;
            }

            public override void GoToHiddenState(CombatInteractionController controller)
            {
                // Leaving the selection view uses the staggered hide, then enters HiddenState,
                // which deactivates the object.
                PlayAnimation(AnimateToHiddenState(controller));
            }

            private IEnumerator AnimateToHiddenState(CombatInteractionController controller)
            {
                IEnumerator animation = controller.AnimateOutUnitPowerSelection();
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new HiddenState(controller));
            }

            /// <summary>
            /// Asking again for the same unit while idle does nothing. A different unit, or any
            /// request while an animation is running, rebuilds and replays the selection view in
            /// place without changing state.
            /// </summary>
            public override void GoToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                if (unit == this.unit && !IsAnimating)
                {
                    return;
                }

                PlayAnimation(AnimateToActiveUnitPowerSelectionState(controller, unit));
            }

            /// <summary>
            /// The old buttons are hidden before ConfigureUnitPowerSelection replaces powers,
            /// because hiding them needs the previous IDs.
            /// </summary>
            private IEnumerator AnimateToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigureUnitNamePanel(unit);
                controller.ConfigureUnitPowerSelection(unit);
                // Recorded so the idle check in GoToActiveUnitPowerSelectionState compares against
                // the unit now on screen.
                this.unit = unit;

                IEnumerator animation = controller.AnimateInUnitPowerSelection();
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }
            }

            public override void GoToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                PlayAnimation(AnimateToActiveUnitPowerTargetingState(controller, power, target));
            }

            /// <summary>
            /// Navigation goes off before the slide, so input can't move focus while the chosen
            /// button travels to the targeting slot.
            /// </summary>
            private IEnumerator AnimateToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateToUnitPowerTargeting(power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new ActiveUnitPowerTargetingState(controller, power, target));
            }

            public override void GoToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                PlayAnimation(AnimateToOtherUnitPowerExecutionState(controller, powerExecution));
            }

            private IEnumerator AnimateToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigureUnitNamePanel(powerExecution.power.Unit);
                controller.ConfigureUnitPowerSelection(powerExecution.power.Unit);
                controller.ConfigurePowerPanel(powerExecution.power);
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateInPowerTargeting(powerExecution.power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new OtherUnitPowerExecutionState(controller, powerExecution));
            }

            public override void GoToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                PlayAnimation(AnimateToOtherUnitDetailsState(controller, unit));
            }

            private IEnumerator AnimateToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                // The details view replaces the selection layout, so navigation goes off now;
                // OtherUnitDetailsState.OnEnter keeps it off after the switch.
                controller.ConfigureUnitDetails(unit);
                if (unit.State == CombatUnit.UnitState.Executing)
                {
                    controller.ConfigurePowerPanel(unit.CurrentPowerExecution.power);
                }
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateInUnitDetails(unit);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new OtherUnitDetailsState(controller, unit));
            }

            /// <summary>
            /// Snaps back to the plain selection layout after an interrupted transition. The name
            /// panel and every button become visible, the details panel is hidden, and the power
            /// panel is expanded but hidden and parked at its selection anchor. Navigation and
            /// focus are then restored.
            /// </summary>
            protected override void Revert()
            {
                controller.unitNamePanel.SetVisible(true, 0f);
                controller.unitDetailsPanel.SetVisible(false, 0f);

                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(true, 0f);
                }
                controller.SetPowerPanelState(false, true);
                controller.powerPanel.SetVisible(false, 0f);
                controller.powerPanel.SetPosition(controller.unitPowerSelectionPowerPanel.position, 0f, false, Ease.OutQuad);

                controller.TogglePowerNavigation(true);
                controller.RefreshPowerButtonGroup();
            }
        }

        /// <summary>
        /// State while the active unit targets with one chosen power. Its OnEnter and OnExit keep
        /// navigation disabled for as long as this state is current.
        /// </summary>
        private class ActiveUnitPowerTargetingState : ControllerState
        {
            private CombatUnitPower power;

            /// <summary>
            /// target is accepted but not kept.
            /// </summary>
            public ActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target) : base(controller)
            {
                this.power = power;
            }

            public override void GoToHiddenState(CombatInteractionController controller)
            {
                PlayAnimation(AnimateToHiddenState(controller));
            }

            private IEnumerator AnimateToHiddenState(CombatInteractionController controller)
            {
                // Uses the targeting view's hide, which hides everything at once rather than
                // staggered.
                IEnumerator animation = controller.AnimateOutPowerTargeting(power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new HiddenState(controller));
            }

            public override void GoToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                PlayAnimation(AnimateToActiveUnitPowerSelectionState(controller, unit));
            }

            /// <summary>
            /// Returning to the same unit reuses the buttons already built and plays the reverse
            /// slide. A different unit gets a rebuilt name panel and buttons and the full show
            /// animation.
            /// </summary>
            private IEnumerator AnimateToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                if (unit == power.Unit)
                {
                    IEnumerator animation = controller.AnimateFromPowerTargeting(power);
                    while (animation.MoveNext())
                    {
                        yield return animation.Current;
                    }
                }
                else
                {
                    // Hide things to prepare for animating.
                    controller.unitNamePanel.SetVisible(false, 0f);
                    controller.powerPanel.SetVisible(false, 0f);
                    for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                    {
                        controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                    }

                    controller.ConfigureUnitNamePanel(unit);
                    controller.ConfigureUnitPowerSelection(unit);

                    IEnumerator animation = controller.AnimateInUnitPowerSelection();
                    while (animation.MoveNext())
                    {
                        yield return animation.Current;
                    }
                }

                SetState(new ActiveUnitPowerSelectionState(controller, unit));
            }

            /// <summary>
            /// power is stored before the animation starts, so a Revert triggered by a later
            /// request restores the layout for this new power.
            /// </summary>
            public override void GoToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                if (power == this.power && !IsAnimating)
                {
                    return;
                }

                this.power = power;
                PlayAnimation(AnimateToActiveUnitPowerTargetingState(controller, power, target));
            }

            /// <summary>
            /// Only the power panel is reconfigured here. The buttons in powers are reused as they
            /// are, and AnimateInPowerTargeting shows the one that matches power.
            /// </summary>
            private IEnumerator AnimateToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigurePowerPanel(power);
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateInPowerTargeting(power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }
            }

            public override void GoToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                PlayAnimation(AnimateToOtherUnitPowerExecutionState(controller, powerExecution));
            }

            private IEnumerator AnimateToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigureUnitNamePanel(powerExecution.power.Unit);
                controller.ConfigureUnitPowerSelection(powerExecution.power.Unit);
                controller.ConfigurePowerPanel(powerExecution.power);

                // Navigation isn't toggled here: it is already off while this state is current and
                // stays off through the switch, because this state's OnExit runs before the next
                // state's OnEnter disables it again.
                IEnumerator animation = controller.AnimateInPowerTargeting(powerExecution.power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new OtherUnitPowerExecutionState(controller, powerExecution));
            }

            public override void GoToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                PlayAnimation(AnimateToOtherUnitDetailsState(controller, unit));
            }

            private IEnumerator AnimateToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigureUnitDetails(unit);
                if (unit.State == CombatUnit.UnitState.Executing)
                {
                    controller.ConfigurePowerPanel(unit.CurrentPowerExecution.power);
                }

                // Navigation is likewise left to the OnExit and OnEnter pair that SetState runs
                // when the details state takes over.
                IEnumerator animation = controller.AnimateInUnitDetails(unit);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new OtherUnitDetailsState(controller, unit));
            }

            protected override void OnEnter()
            {
                controller.TogglePowerNavigation(false);
            }

            /// <summary>
            /// SetState runs this OnExit before the next state's OnEnter. Moving straight into the
            /// execution or details state therefore ends with navigation off, while moving into
            /// ActiveUnitPowerSelectionState or HiddenState leaves it on.
            /// </summary>
            protected override void OnExit()
            {
                controller.TogglePowerNavigation(true);
            }

            /// <summary>
            /// Restores the targeting layout instantly: both panels visible, only the chosen
            /// power's button shown, and focus on that button.
            /// </summary>
            protected override void Revert()
            {
                controller.unitNamePanel.SetVisible(true, 0f);
                controller.powerPanel.SetVisible(true, 0f);
                controller.unitDetailsPanel.SetVisible(false, 0f);

                CombatUnitPower p = power;
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    CombatInteractionPowerSelectionButton powerButton = controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID);
                    if (controller.powers[i] == p)
                    {
                        powerButton.VisibilityControlPanel.SetVisible(true, 0f);
                    }
                    else
                    {
                        powerButton.VisibilityControlPanel.SetVisible(false, 0f);
                    }
                }
                controller.NavigateToPowerButton(power);
            }
        }

        /// <summary>
        /// State while another unit's power execution is shown in the targeting layout; navigation
        /// stays blocked while it is current.
        /// </summary>
        private class OtherUnitPowerExecutionState : ControllerState
        {
            private CombatPowerExecution powerExecution;

            public OtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution) : base(controller)
            {
                this.powerExecution = powerExecution;
            }

            public override void GoToHiddenState(CombatInteractionController controller)
            {
                PlayAnimation(AnimateToHiddenState(controller));
            }

            private IEnumerator AnimateToHiddenState(CombatInteractionController controller)
            {
                IEnumerator animation = controller.AnimateOutPowerTargeting(powerExecution.power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new HiddenState(controller));
            }

            public override void GoToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                PlayAnimation(AnimateToActiveUnitPowerSelectionState(controller, unit));
            }

            private IEnumerator AnimateToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigureUnitNamePanel(unit);
                controller.ConfigureUnitPowerSelection(unit);

                IEnumerator animation = controller.AnimateInUnitPowerSelection();
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new ActiveUnitPowerSelectionState(controller, unit));
            }

            public override void GoToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                PlayAnimation(AnimateToActiveUnitPowerTargetingState(controller, power, target));
            }

            private IEnumerator AnimateToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigureUnitNamePanel(power.Unit);
                // Navigation is not toggled here; it stays off until SetState, where this state's
                // OnExit and the targeting state's OnEnter leave it off.
                controller.ConfigureUnitPowerSelection(power.Unit);
                controller.ConfigurePowerPanel(power);

                IEnumerator animation = controller.AnimateInPowerTargeting(power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new ActiveUnitPowerTargetingState(controller, power, target));
            }

            /// <summary>
            /// Repeating the same execution while idle does nothing. Otherwise the execution is
            /// stored first and the layout is rebuilt in place without changing state.
            /// </summary>
            public override void GoToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                if (powerExecution == this.powerExecution && !IsAnimating)
                {
                    return;
                }

                this.powerExecution = powerExecution;
                PlayAnimation(AnimateToOtherUnitPowerExecutionState(controller, powerExecution));
            }

            private IEnumerator AnimateToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigureUnitNamePanel(powerExecution.power.Unit);
                controller.ConfigureUnitPowerSelection(powerExecution.power.Unit);
                controller.ConfigurePowerPanel(powerExecution.power);

                IEnumerator animation = controller.AnimateInPowerTargeting(powerExecution.power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }
            }

            public override void GoToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                PlayAnimation(AnimateToOtherUnitDetailsState(controller, unit));
            }

            private IEnumerator AnimateToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                // Hide things to prepare for animating.
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }

                controller.ConfigureUnitDetails(unit);
                if (unit.State == CombatUnit.UnitState.Executing)
                {
                    controller.ConfigurePowerPanel(unit.CurrentPowerExecution.power);
                }

                IEnumerator animation = controller.AnimateInUnitDetails(unit);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new OtherUnitDetailsState(controller, unit));
            }

            protected override void OnEnter()
            {
                controller.TogglePowerNavigation(false);
            }

            protected override void OnExit()
            {
                controller.TogglePowerNavigation(true);
            }

            /// <summary>
            /// Same as the targeting revert, but keyed to the execution's power.
            /// </summary>
            protected override void Revert()
            {
                controller.unitNamePanel.SetVisible(true, 0f);
                controller.powerPanel.SetVisible(true, 0f);
                controller.unitDetailsPanel.SetVisible(false, 0f);

                CombatUnitPower p = powerExecution.power;
                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    CombatInteractionPowerSelectionButton powerButton = controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID);
                    if (controller.powers[i] == p)
                    {
                        powerButton.VisibilityControlPanel.SetVisible(true, 0f);
                    }
                    else
                    {
                        powerButton.VisibilityControlPanel.SetVisible(false, 0f);
                    }
                }
                controller.NavigateToPowerButton(powerExecution.power);
            }
        }

        /// <summary>
        /// State while another unit's details panel is shown; unit is the unit on display and feeds
        /// both the idle check and Revert.
        /// </summary>
        private class OtherUnitDetailsState : ControllerState
        {
            private CombatUnit unit;

            public OtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit) : base(controller)
            {
                this.unit = unit;
            }

            public override void GoToHiddenState(CombatInteractionController controller)
            {
                PlayAnimation(AnimateToHiddenState(controller));
            }

            private IEnumerator AnimateToHiddenState(CombatInteractionController controller)
            {
                IEnumerator animation = controller.AnimateOutUnitDetails(unit);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new HiddenState(controller));
            }

            public override void GoToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                PlayAnimation(AnimateToActiveUnitPowerSelectionState(controller, unit));
            }

            /// <summary>
            /// Every path into the details view hides the name panel and buttons, so only the
            /// details and power panels need hiding here.
            /// </summary>
            private IEnumerator AnimateToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
                // Hide things to prepare for animating.
                controller.unitDetailsPanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);

                controller.ConfigureUnitNamePanel(unit);
                controller.ConfigureUnitPowerSelection(unit);

                IEnumerator animation = controller.AnimateInUnitPowerSelection();
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new ActiveUnitPowerSelectionState(controller, unit));
            }

            public override void GoToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                PlayAnimation(AnimateToActiveUnitPowerTargetingState(controller, power, target));
            }

            private IEnumerator AnimateToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
                // Hide things to prepare for animating.
                controller.unitDetailsPanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                // Snaps the current activation cells collapsed while the details view is hidden;
                // ConfigurePowerPanel then replaces those cells with the new power's.
                controller.SetPowerPanelState(true, true);

                controller.ConfigureUnitNamePanel(power.Unit);
                controller.ConfigureUnitPowerSelection(power.Unit);
                controller.ConfigurePowerPanel(power);
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateInPowerTargeting(power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new ActiveUnitPowerTargetingState(controller, power, target));
            }

            public override void GoToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                PlayAnimation(AnimateToOtherUnitPowerExecutionState(controller, powerExecution));
            }

            private IEnumerator AnimateToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
                // Hide things to prepare for animating.
                controller.unitDetailsPanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);
                controller.SetPowerPanelState(true, true);

                controller.ConfigureUnitNamePanel(powerExecution.power.Unit);
                controller.ConfigureUnitPowerSelection(powerExecution.power.Unit);
                controller.ConfigurePowerPanel(powerExecution.power);
                controller.TogglePowerNavigation(false);

                IEnumerator animation = controller.AnimateInPowerTargeting(powerExecution.power);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }

                SetState(new OtherUnitPowerExecutionState(controller, powerExecution));
            }

            public override void GoToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                // Showing the same unit again while idle does nothing; otherwise the details are
                // refilled in place and this state is kept.
                if (unit == this.unit && !IsAnimating)
                {
                    return;
                }

                PlayAnimation(AnimateToOtherUnitDetailsState(controller, unit));
            }

            private IEnumerator AnimateToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
                // Hide things to prepare for animating.
                controller.unitDetailsPanel.SetVisible(false, 0f);
                controller.powerPanel.SetVisible(false, 0f);

                controller.ConfigureUnitDetails(unit);
                if (unit.State == CombatUnit.UnitState.Executing)
                {
                    controller.ConfigurePowerPanel(unit.CurrentPowerExecution.power);
                }
                controller.TogglePowerNavigation(false);
                // Stored after reconfiguring, so the idle check and Revert refer to the unit now
                // on screen.
                this.unit = unit;

                IEnumerator animation = controller.AnimateInUnitDetails(unit);
                while (animation.MoveNext())
                {
                    yield return animation.Current;
                }
            }

            protected override void OnEnter()
            {
                controller.TogglePowerNavigation(false);
            }

            protected override void OnExit()
            {
                controller.TogglePowerNavigation(true);
            }

            /// <summary>
            /// Restores the details layout instantly. The power panel is expanded, placed at the
            /// details anchor, and visible only while unit is executing.
            /// </summary>
            protected override void Revert()
            {
                controller.unitNamePanel.SetVisible(false, 0f);
                controller.unitDetailsPanel.SetVisible(true, 0f);

                for (int i = 0, imax = controller.powers.Count; i < imax; i++)
                {
                    controller.powerSelectionButtonPool.Get<CombatInteractionPowerSelectionButton>(controller.powers[i].ID).VisibilityControlPanel.SetVisible(false, 0f);
                }
                controller.SetPowerPanelState(false, true);
                controller.powerPanel.SetPosition(controller.unitDetailsPowerPanel.position, 0f, false, Ease.OutQuad);
                controller.powerPanel.SetVisible(unit.State == CombatUnit.UnitState.Executing, 0f);
            }
        }

        /// <summary>
        /// Base for the view states. Each GoTo request plays one animation coroutine on the
        /// controller, and a newer request on the same state object cancels the older one. The
        /// routine usually ends by calling SetState, which hands control to the next state object.
        /// </summary>
        private abstract class ControllerState
        {
            protected CombatInteractionController controller;
            /// <summary>
            /// True from the start of StartAnimation until its routine finishes or is cancelled;
            /// IsAnimating lets subclasses handle a repeat request differently while a transition
            /// is running.
            /// </summary>
            private bool isAnimating = false;
            /// <summary>
            /// Handle of the coroutine started by PlayAnimation, kept only so it can be stopped on
            /// cancellation.
            /// </summary>
            private Coroutine currentAnimation;

            public ControllerState(CombatInteractionController controller)
            {
                this.controller = controller;
            }

            protected bool IsAnimating { get { return isAnimating; } }

            /// <summary>
            /// The default GoTo handlers do nothing; each concrete state here overrides all five.
            /// </summary>
            public virtual void GoToHiddenState(CombatInteractionController controller)
            {
            }

            public virtual void GoToActiveUnitPowerSelectionState(CombatInteractionController controller, CombatUnit unit)
            {
            }

            public virtual void GoToActiveUnitPowerTargetingState(CombatInteractionController controller, CombatUnitPower power, CombatUnit target)
            {
            }

            public virtual void GoToOtherUnitPowerExecutionState(CombatInteractionController controller, CombatPowerExecution powerExecution)
            {
            }

            public virtual void GoToOtherUnitDetailsState(CombatInteractionController controller, CombatUnit unit)
            {
            }

            protected virtual void OnEnter()
            {
            }

            protected virtual void OnExit()
            {
            }

            /// <summary>
            /// Runs the old state's OnExit, swaps controller.controllerState, then runs the new
            /// state's OnEnter. It is called from inside the old state's animation routine, so that
            /// old coroutine still winds down afterwards and clears its own isAnimating flag.
            /// </summary>
            protected void SetState(ControllerState state)
            {
                if (controller.controllerState != null)
                {
                    controller.controllerState.OnExit();
                }

                controller.controllerState = state;

                if (controller.controllerState != null)
                {
                    controller.controllerState.OnEnter();
                }
            }

            /// <summary>
            /// Every state's coroutines run on the controller MonoBehaviour, so deactivating its
            /// GameObject stops them as well.
            /// </summary>
            protected Coroutine StartCoroutine(IEnumerator routine)
            {
                return controller.StartCoroutine(routine);
            }

            /// <summary>
            /// StartCoroutine runs StartAnimation synchronously up to its first yield, and
            /// StartAnimation cancels the previous coroutine before the new handle is stored here.
            /// The stop therefore targets the old animation, not the new one.
            /// </summary>
            protected void PlayAnimation(IEnumerator routine)
            {
                currentAnimation = StartCoroutine(StartAnimation(routine));
            }

            /// <summary>
            /// Steps routine inside this wrapper so isAnimating brackets it exactly. When the
            /// coroutine is stopped from outside, the line that clears the flag never runs, which
            /// is why CancelCurrentAnimation clears it itself.
            /// </summary>
            private IEnumerator StartAnimation(IEnumerator routine)
            {
                CancelCurrentAnimation();

                isAnimating = true;
                while (routine.MoveNext()) yield return routine.Current;
                isAnimating = false;
            }

            /// <summary>
            /// Stops the running animation and calls Revert, so the view snaps to this state's
            /// resting layout before anything new starts; it does nothing while idle.
            /// </summary>
            protected void CancelCurrentAnimation()
            {
                if (isAnimating)
                {
                    controller.StopCoroutine(currentAnimation);
                    Revert();
                    isAnimating = false;
                }
            }

            /// <summary>
            /// Each state puts the view back into its own resting layout instantly; this runs when
            /// an animation leaving or refreshing that state is cut short.
            /// </summary>
            protected abstract void Revert();
        }
    }
}
