/*
 * Shows the details of one combat power in a single panel, with one layout for enemy units and
 * three for heroes (attack, heal, other). Either SetPower overload stores the power and its
 * optional combat context, swaps a secondary combo unit for its linked power, and then picks
 * CurrentConfiguration. UpdateView then runs a fixed sequence of update methods that read Power,
 * CombatUnitPower and CurrentConfiguration, write texts, icons and colours, and switch sections on
 * or off. SetPower must come before UpdateView, because the configuration is worked out only in
 * SetPower. The exploit and vulnerability cell pools are emptied and refilled on every update.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Relies on the base class's Init and isInitialized: each public method here calls Init first
	/// while isInitialized is false, so the panel can be set up and drawn before the base class has
	/// started it.
	/// </summary>
	public class CombatPowerDescriptionCell : AnimatingPanel
	{
        /// <summary>
        /// Set by both SetPower overloads; when a secondary combo unit was passed in, this holds
        /// the power returned by FindComboLink rather than the one given.
        /// </summary>
        public UnitPower Power { get; private set; }            // the unit power
        /// <summary>
        /// Null when the panel was given a bare UnitPower; the enemy layout, the energy-use row and
        /// the cancel button all depend on it being set.
        /// </summary>
        public CombatUnitPower CombatUnitPower { get; private set; }  // the combat unit power

        /// <summary>
        /// Read-only access to the serialized button; UpdateHeroCancelPowerButton sets its
        /// visibility and Init binds its input icon.
        /// </summary>
        public NavigableButton CancelPowerButton
        {
            get { return cancelPowerButton; }
        }

        /// <summary>
        /// Values chosen by SetCurrentConfiguration: Enemy when the combat unit is an enemy,
        /// otherwise HeroAttack, HeroHeal or HeroOther from the power's stats, and None only when
        /// no power is set.
        /// </summary>
        public enum Configuration
        {
            None,
            Enemy,         
            HeroAttack,
            HeroHeal,
            HeroOther,
        }

        /// <summary>
        /// Recomputed only inside SetPower; UpdateView and its helpers read it but never change it.
        /// </summary>
        public Configuration CurrentConfiguration { get; private set; }     // current configuration of the panel, depending on what it has been assigned




        #region Shared

        // ------------ BASIC POWER INFO

        [Header("Basic Power Info")]
        [SerializeField] private TextMeshProUGUI nameText;
        /// <summary>
        /// Filled from the inner Power.Power data by UpdatePowerNameAndCategory.
        /// </summary>
        [SerializeField] private TextMeshProUGUI categoryText;
        [SerializeField] private TextMeshProUGUI descriptionText;
        /// <summary>
        /// The sprite comes from the power category's sprite name and the background tint from its
        /// HTML colour string.
        /// </summary>
        [SerializeField] private Image categoryImage;
        [SerializeField] private Image categoryImageBG;

        [SerializeField] private Image executionTimeIcon;           // today, we assume the icon for fast and slow executions

        // ------------- DISPLAY TIMELINE PLACEMENT PANEL

        [Header("Timeline Placement Graph")]
        [SerializeField] private CombatPowerExecutionTimeDisplay executionTimeDisplay;      // this is the little graphic that shows where a casting falls on the combat round curve

        // ------------- HERO ATTACK

        [Header("Hero Attack Configuration")]
        // HERO ATTACK
        [SerializeField] private GameObject heroDamageSection;
        /// <summary>
        /// Shows total damage for the hero attack layout; the subtext row holds the per-hit
        /// breakdown for multi-hit powers.
        /// </summary>
        [SerializeField] private TextMeshProUGUI heroDamageText;
        [SerializeField] private GameObject heroDamageSubtextSection;
        [SerializeField] private TextMeshProUGUI heroDamageSubtext;
        /// <summary>
        /// Target icon, self section and random section used by UpdateHeroTargetIcon only when the
        /// configuration is HeroAttack.
        /// </summary>
        [SerializeField] private Image heroDamageTargetIcon;
        [SerializeField] private GameObject heroDamageSelfTargetSection;
        [SerializeField] private GameObject heroDamageRandomTargetSection;

        // ------- HERO HEAL
        [Header("Hero Heal Configuration")]
        [SerializeField] private GameObject heroHealSection;
        /// <summary>
        /// A single value row in the heal layout; its text, icon and colour depend on which gain
        /// the power has, checked in a fixed order.
        /// </summary>
        [SerializeField] private TextMeshProUGUI heroHealText;
        [SerializeField] private Image heroHealIcon;
        /// <summary>
        /// Target set picked by UpdateHeroTargetIcon when the configuration is HeroHeal.
        /// </summary>
        [SerializeField] private Image heroHealTargetIcon;
        [SerializeField] private GameObject heroHealSelfTargetSection;
        [SerializeField] private GameObject heroHealRandomTargetSection;

        // ------ HERO OTHER [BUFF, ...?]
        [Header("Hero Other Configuration")]
        [SerializeField] private GameObject heroBuffSection;
        /// <summary>
        /// Shows the name and category icon of the first effect the power applies, in the HeroOther
        /// layout.
        /// </summary>
        [SerializeField] private TextMeshProUGUI heroBuffText;
        [SerializeField] private Image heroBuffIcon;
        /// <summary>
        /// Target set picked by UpdateHeroTargetIcon for any configuration other than HeroAttack
        /// and HeroHeal.
        /// </summary>
        [SerializeField] private Image heroBuffTargetIcon;
        [SerializeField] private GameObject heroBuffSelfTargetSection;
        [SerializeField] private GameObject heroBuffRandomTargetSection;

        // ------ HERO TRANSFERS

        [Header("Hero Transfers")]
        [SerializeField] private GameObject heroTransferSection;
        /// <summary>
        /// Text and icon show the magnitude of the transfer; its direction is shown by which arrow
        /// is active.
        /// </summary>
        [SerializeField] private TextMeshProUGUI heroTransferText;
        [SerializeField] private Image heroTransferIcon;
        [SerializeField] private Image heroTransferTargetIcon;
        /// <summary>
        /// To-target arrow is shown for a positive transfer amount and from-target arrow for a
        /// negative one; both are off when every transfer value is zero.
        /// </summary>
        [SerializeField] private GameObject heroTransferToTargetArrow;
        [SerializeField] private GameObject heroTransferFromTargetArrow;
        [SerializeField] private GameObject heroTransferSelfTargetSection;
        [SerializeField] private GameObject heroTransferRandomTargetSection;

        // ------ HERO VULERABILITY

        [Header("Hero Attack Vulnerability Label")]
        [SerializeField] private GameObject heroAttackVulnerabilitySection;
        /// <summary>
        /// Holds the name of the first vulnerability tagged as an attack vulnerability, in the
        /// HeroAttack layout only.
        /// </summary>
        [SerializeField] private TextMeshProUGUI heroAttackVulnerabilityText;

        // ------- COOLDOWN

        [Header("Cooldown")]
        [SerializeField] private GameObject cooldownSection;
        /// <summary>
        /// Receives the cooldown in whole units of 60 time steps, as computed by
        /// UpdateHeroCooldown.
        /// </summary>
        [SerializeField] private TextMeshProUGUI cooldownText;

        // ------- SQUAD FOCUS

        [Header("Hero Squad Focus")]
        [SerializeField] private GameObject squadFocusSection;
        /// <summary>
        /// Receives the squad focus cost with a leading minus sign, for example "-2" for a cost of
        /// 2.
        /// </summary>
        [SerializeField] private TextMeshProUGUI squadFocusText;

        // ------ ENERGY USE

        [Header("Energy Use")]
        [SerializeField] private GameObject energyUseSection;
        /// <summary>
        /// Tinted with the power's energy type colour, while the text turns red when the unit lacks
        /// enough energy.
        /// </summary>
        [SerializeField] private Image energyUseIcon;
        [SerializeField] private TextMeshProUGUI energyUseText;







        #endregion





        #region Enemy Config

        /// <summary>
        /// The root is shown only when at least one of the health, armor and interrupt damage rows
        /// below it is active.
        /// </summary>
        [Header("Enemy Damage")]
        [SerializeField] private GameObject damageSectionRoot;
        /// <summary>
        /// Health damage row; its values are scaled by the unit's Damage stat, unlike the armor and
        /// interrupt rows.
        /// </summary>
        [SerializeField] private GameObject damageSection;
        [SerializeField] private TextMeshProUGUI damageText;
        [SerializeField] private GameObject armorDamageSection;
        [SerializeField] private TextMeshProUGUI armorDamageText;
        [SerializeField] private GameObject interruptDamageSection;
        [SerializeField] private TextMeshProUGUI interruptDamageText;


        /// <summary>
        /// Each subtext row holds a per-hit breakdown and is shown only when its text is not empty,
        /// which happens only for powers with more than one attack.
        /// </summary>
        [Header("Enemy Damage Subtext")]
        [SerializeField] private GameObject damageSubtextSection;
        [SerializeField] private TextMeshProUGUI damageSubtextText;
        [SerializeField] private GameObject armorDamageSubtextSection;
        [SerializeField] private TextMeshProUGUI armorDamageSubtextText;
        [SerializeField] private GameObject interruptDamageSubtextSection;
        [SerializeField] private TextMeshProUGUI interruptDamageSubtextText;


        // ------------ BONUS AND PENALTY DETAILS

        [Header("Enemy Damage Breakdown")]
        [SerializeField] private GameObject damageVsShieldsRoot;
        /// <summary>
        /// Each root is shown only when its matching modifier percentage is nonzero, although the
        /// text is written in every case.
        /// </summary>
        [SerializeField] private GameObject damageVsHealthRoot;
        [SerializeField] private GameObject shieldPiercingRoot;
        [SerializeField] private GameObject armorPiercingRoot;

        /// <summary>
        /// Texts are built from localised UI format strings with the number as the single argument.
        /// </summary>
        [SerializeField] private TextMeshProUGUI damageVsShieldsText;
        [SerializeField] private TextMeshProUGUI damageVsHealthText;
        [SerializeField] private TextMeshProUGUI shieldPiercingText;
        [SerializeField] private TextMeshProUGUI armorPiercingText;

        /// <summary>
        /// Tints for negative and positive modifiers, used by the breakdown rows and the exploit
        /// cells.
        /// </summary>
        [SerializeField] private Color lossColour;
        [SerializeField] private Color gainColour;




        // ------------ ENEMY EXPLOITS AND VULNERABILITIES

        [Header("Enemy Vulnerabilities")]
        [SerializeField] private ObjectPool exploitsPool;
        /// <summary>
        /// Both pools are emptied in Init and at the start of each update, then refilled with one
        /// cell per distinct qualifying vulnerability name.
        /// </summary>
        [SerializeField] private ObjectPool vulnerabilitiesPool;

        /// <summary>
        /// Both name lists are cleared at the start of each update, so names are only de-duplicated
        /// within a single pass.
        /// </summary>
        private List<string> visibleVulnerabilityNames = new List<string>();   // laziest way of de-duping redundant vulnerabilities
        private List<string> visibleExploitNames = new List<string>();         // ditto exploits



        // ----------- ENEMY TRANSFER

        [Header("Enemy Transfers")]
        [SerializeField] private GameObject enemyTransferSection;
        /// <summary>
        /// Only the last nonzero transfer group (health, shield, armor, energy) ends up in this
        /// text, because each later group overwrites the earlier ones.
        /// </summary>
        [SerializeField] private TextMeshProUGUI enemyTransferText;
        [SerializeField] private Image enemyTransferIcon;
        /// <summary>
        /// Tinted with the ally colour for ally-hostility powers and the enemy colour otherwise.
        /// </summary>
        [SerializeField] private Image enemyTransferTargetIcon;
        [SerializeField] private GameObject enemyTransferToTargetArrow;
        [SerializeField] private GameObject enemyTransferFromTargetArrow;
        [SerializeField] private GameObject enemyTransferSelfTargetSection;
        [SerializeField] private GameObject enemyTransferRandomTargetSection;


        // ---------------- ENEMY GAIN/STATS

        [Header("Enemy Stat Gains")]
        [SerializeField] private GameObject healHealthSection;
        /// <summary>
        /// Each heal row is shown only for a value of at least 1 in the Enemy layout; values below
        /// 1 hide the row but are still written to the text.
        /// </summary>
        [SerializeField] private TextMeshProUGUI healHealthText;
        [SerializeField] private GameObject healShieldSection;
        [SerializeField] private TextMeshProUGUI healShieldText;
        [SerializeField] private GameObject healArmorSection;
        [SerializeField] private TextMeshProUGUI healArmorText;

        /// <summary>
        /// Energy gain rows share the icon and colour of the power's target energy type.
        /// </summary>
        [SerializeField] private GameObject energyGainSection;
        [SerializeField] private TextMeshProUGUI energyGainText;
        [SerializeField] private Image energyGainIcon;
        /// <summary>
        /// Percentage variant; its text is formatted with a trailing "%".
        /// </summary>
        [SerializeField] private GameObject energyGainPercentSection;
        [SerializeField] private TextMeshProUGUI energyGainPercentText;
        [SerializeField] private Image energyGainPercentIcon;

        /// <summary>
        /// Energy damage rows are shown only for values of -1 or lower, and the text keeps the
        /// minus sign from the format.
        /// </summary>
        [SerializeField] private GameObject energyDamageSection;
        [SerializeField] private TextMeshProUGUI energyDamageText;
        [SerializeField] private Image energyDamageIcon;
        [SerializeField] private GameObject energyDamagePercentSection;
        [SerializeField] private TextMeshProUGUI energyDamagePercentText;
        [SerializeField] private Image energyDamagePercentIcon;





        #endregion



        #region Other Special Details

        [Header("Other Special Details")]
        // ------ SPECIAL ATTRIBUTES
        [SerializeField] private GameObject forceInterruptDetail;

        [SerializeField] private GameObject timeDamageDetail;
        [SerializeField] private TextMeshProUGUI timeDamageDetailText;
        /// <summary>
        /// Shown only when TimeDamageDefense is exactly 100 (an exact float comparison).
        /// </summary>
        [SerializeField] private GameObject timeDamageDefenceDetail;

        /// <summary>
        /// Shown whenever Power.FreePower is true, in either layout.
        /// </summary>
        [SerializeField] private GameObject freePowerDetail;


        #endregion




        /// <summary>
        /// Shown only while a power is set and the panel reports that it has content after
        /// updating.
        /// </summary>
        [Header("Critical Panel")]
        // ------ CRITICAL DETAIL PANEL
        [SerializeField] private CombatPowerCriticalDescriptionCell criticalPanel;

        /// <summary>
        /// Shown only for a scheduled power of a player unit that is currently executing.
        /// </summary>
        [Header("Cancel Power")]
        // ------ BUTTONS
        [SerializeField] private NavigableButton cancelPowerButton;




        #region Unity callbacks

        /// <summary>
        /// Binds the cancel button's input icon to the combat controller's input listener under the
        /// "CancelScheduledPower" action and empties both cell pools, then runs the base
        /// initialisation; each step is skipped when its reference is missing.
        /// </summary>
        protected override void Init()
		{
            if (CombatController != null)
            {
                if (cancelPowerButton != null)
                {
                    cancelPowerButton.ConfigureInputIcon(CombatController.InputListener, "CancelScheduledPower");
                }
            }

            // Emptying the pools here means that placeholder cells left in the pools never show
            // before the first update.
            if (exploitsPool != null)
            {
                exploitsPool.Clear<ExploitDescriptionCell>();
            }
            if (vulnerabilitiesPool != null)
            {
                vulnerabilitiesPool.Clear<VulnerabilityDescriptionCell>();
            }

            base.Init();
		}


        #endregion



		/// <summary>
		/// combatUnitPower must not be null, since its Power is read in the combo check before any
		/// null test.
		/// </summary>
		public void SetPower(CombatUnitPower combatUnitPower)
        {
            if (!isInitialized)
            {
                Init();
            }
            // A secondary combo unit is replaced by the result of FindComboLink, so the panel
            // describes that power instead.
            if (combatUnitPower.Power.IsComboPower && combatUnitPower.Power.IsSecondaryComboUnit())
            {
                combatUnitPower = combatUnitPower.FindComboLink();
            }

            CombatUnitPower = combatUnitPower;
            // The null-conditional leaves Power null if FindComboLink returned null, which later
            // makes SetCurrentConfiguration choose None, unless the unit is an enemy.
            Power = combatUnitPower?.Power;

            // Must run after both properties are assigned, because the classification reads
            // CombatUnitPower.Unit and the power's stats.
            SetCurrentConfiguration();
        }

        /// <summary>
        /// Overload for a power with no combat context: the configuration can then never be Enemy,
        /// and the energy-use row and cancel button stay hidden.
        /// </summary>
        public void SetPower(UnitPower power)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Same combo substitution as the other overload; power must not be null because
            // IsComboPower is read first.
            if (power.IsComboPower && power.IsSecondaryComboUnit())
            {
                power = power.FindComboLink();
            }

            Power = power;
            // Cleared so that a combat power from an earlier call cannot affect the new view.
            CombatUnitPower = null;

            SetCurrentConfiguration();
        }


        /// <summary>
        /// Refreshes every section from the state left by SetPower and does not recompute the
        /// configuration. Sections for both layouts are updated on every call, and each one that
        /// checks CurrentConfiguration hides itself when its layout does not apply.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Each helper that starts with a Power null check returns early and leaves its widgets
            // as they were when no power is set.
            UpdatePowerNameAndCategory();

            UpdateExecutionTime();
            UpdateSpecialDetails();
            UpdateCriticalPanel();

            // non-hero panel stuff  - target enemy
            UpdateEnemyDamageText();
            UpdateEnemyDamageBreakdown();
            UpdateEnemyExploits();
            UpdateEnemyVulnerabilities();
            UpdateEnemyTransfer();
            UpdateEnemyStatGains();

            // hero panel stuff - target? ally
            UpdateHeroConfiguration();
            UpdateHeroTargetIcon();
            UpdateHeroTransfer();
            UpdateHeroSquadFocus();
            UpdateHeroEnergyUse();
            UpdateHeroCooldown();

            // Depends only on CombatUnitPower and the unit's state, not on the configuration.
            UpdateHeroCancelPowerButton();

        }



        /// <summary>
        /// Forwards the highlight flag to the critical panel after lazy initialisation, and does
        /// nothing when no critical panel is assigned.
        /// </summary>
        public void EnableCriticalPanelHighlight(bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (criticalPanel != null)
            {
                criticalPanel.EnablePanelHighlight(doEnable);
            }
        }












        #region Update View





        /// <summary>
        /// Copies the name, description and category from the inner Power.Power data; each widget
        /// is skipped when it is unassigned.
        /// </summary>
        private void UpdatePowerNameAndCategory()
        {
            if (Power == null)
            {
                return;
            }

            if (nameText != null)
            {
                nameText.text = Power.Power.Name;
            }
            if (descriptionText != null)
            {
                // The description object is hidden for a null or empty description, so no blank
                // line is left in the layout.
                descriptionText.gameObject.SetActive(!string.IsNullOrEmpty(Power.Power.Description));
                descriptionText.text = Power.Power.Description;
            }
            if (categoryText != null)
            {
                categoryText.text = Power.Power.CategoryName;
            }

            if (categoryImage != null)
            {
                // The sprite is looked up in the UI atlas by the category's sprite name.
                categoryImage.sprite = GameController.UIAtlasController.GetPowerCategorySprite(Power.Power.Category.sprite);
            }
            if (categoryImageBG != null)
            {
                Color categoryColor;
                // The category colour is an HTML colour string; if it fails to parse, the
                // background falls back to black.
                if (ColorUtility.TryParseHtmlString(Power.Power.Category.colour, out categoryColor))
                {
                    categoryImageBG.color = categoryColor;
                }
                else
                {
                    categoryImageBG.color = Color.black;
                }
            }
        }

        /// <summary>
        /// The icon is chosen from the atlas by ExecutionTime; the timeline display is given the
        /// power first and then redrawn.
        /// </summary>
        private void UpdateExecutionTime()
        {
            if (Power == null)
            {
                return;
            }

            if (executionTimeIcon != null)
            {
                executionTimeIcon.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite(Power.ExecutionTime);
            }
            if (executionTimeDisplay != null)
            {
                executionTimeDisplay.SetPower(Power);
                executionTimeDisplay.UpdateView();
            }
        }

        /// <summary>
        /// Toggles the small badges for force interrupt, time damage defence and free powers.
        /// </summary>
        private void UpdateSpecialDetails()
        {
            if (Power == null)
            {
                return;
            }

            // enemy details
            if (forceInterruptDetail != null)
            {
                // The force interrupt badge needs both the power data flag and the Enemy layout.
                forceInterruptDetail.SetActive(Power.Power.PowerData.forceInterrupt && CurrentConfiguration == Configuration.Enemy);
            }

            // time damage
            if (timeDamageDetail != null)
            {
                // Switched off on every update, whatever the power.
                timeDamageDetail.SetActive(false);
            }
            if (timeDamageDefenceDetail != null)
            {
                timeDamageDefenceDetail.SetActive(Power.TimeDamageDefense == 100f);
            }

            // free
            if (freePowerDetail != null)
            {
                freePowerDetail.SetActive(Power.FreePower);
            }
        }

        /// <summary>
        /// Hides the critical panel when there is no power; otherwise it shows it, hands over the
        /// combat power when one is set (else the bare power), updates it, and hides it again if it
        /// has nothing to show.
        /// </summary>
        private void UpdateCriticalPanel()
        {
            if (criticalPanel == null)
            {
                return;
            }

            if (Power == null)
            {
                criticalPanel.SetVisible(false);
                return;
            }

            criticalPanel.SetVisible(true);

            if (CombatUnitPower != null)
            {
                criticalPanel.SetPower(CombatUnitPower);
            }
            else
            {
                criticalPanel.SetPower(Power);
            }
            // Must run before IsShowingContent is read, because the content check reflects the
            // power that was just set.
            criticalPanel.UpdateView();

            // hide it if it's empty - blegh
            if (!criticalPanel.IsShowingContent)
            {
                criticalPanel.SetVisible(false);
            }
        }





        /// <summary>
        /// Fills the three enemy damage rows. Health damage is the unit's Damage stat times
        /// DamageMin or DamageMax as percentages, while armor and interrupt damage are shown as raw
        /// values. Multi-hit powers show totals with a per-hit subtext. Outside the Enemy layout
        /// the whole damage root is hidden and nothing is written.
        /// </summary>
        private void UpdateEnemyDamageText()
        {
            if (Power == null)
            {
                return;
            }

            if (CurrentConfiguration != Configuration.Enemy)
            {
                damageSectionRoot.SetActive(false);
                return;
            }


            // damage
            string subtextText = string.Empty;
            // The row shows whenever the maximum is positive, so a range with a zero minimum still
            // appears: Unit.Damage 40, DamageMin 0 and DamageMax 50 give "0-20".
            if (Power.DamageMax > 0f)
            {
                if (Power.DamageMin == Power.DamageMax)
                {
                    // The factor 0.01 turns the percentage into a fraction: Unit.Damage 40 with
                    // DamageMin 150 gives 60 per hit, and with NumAttacks 3 the text is "180" with
                    // subtext "(60x3)".
                    float minDamage = Power.Unit.Damage * Power.DamageMin * 0.01f;
                    if (Power.NumAttacks > 1)
                    {
                        damageText.text = string.Format("{0:0}", (minDamage * Power.NumAttacks));
                        // The <#hex>...</color> pair is a TextMesh Pro rich-text colour tag that
                        // tints only the per-hit number.
                        subtextText = string.Format("(<#{0}>{1:0}</color>x{2})", UIColours.HEALTH_COLOUR_HEX, minDamage, Power.NumAttacks);
                    }
                    else
                    {
                        damageText.text = minDamage.ToString("0");
                    }
                }
                else
                {
                    float minDamage = Power.Unit.Damage * Power.DamageMin * 0.01f;
                    float maxDamage = Power.Unit.Damage * Power.DamageMax * 0.01f;

                    if (Power.NumAttacks > 1)
                    {
                        // Ranged multi-hit example: Unit.Damage 40, DamageMin 50, DamageMax 100
                        // and 2 attacks give "40-80" with subtext "(20-40 x2)".
                        damageText.text = string.Format("{0:0}-{1:0}", (minDamage * Power.NumAttacks), (maxDamage * Power.NumAttacks));
                        subtextText = string.Format("({0:0}-{1:0} x{2})", minDamage, maxDamage, Power.NumAttacks);
                    }
                    else
                    {
                        damageText.text = string.Format("{0:0}-{1:0}", minDamage, maxDamage);
                    }
                }

                damageSection.SetActive(true);

                // The subtext stays empty for single hits, which hides the subtext row.
                if (damageSubtextSection != null && damageSubtextText != null)
                {
                    damageSubtextText.text = subtextText;
                    damageSubtextSection.SetActive(!string.IsNullOrEmpty(subtextText));
                }
            }
            else
            {
                damageSection.SetActive(false);
                if (damageSubtextSection != null)
                {
                    damageSubtextSection.SetActive(false);
                }
            }

            // armor damage
            subtextText = string.Empty;
            // The armor row is gated on the minimum being positive. Equal values of 5 with 4
            // attacks give "20" and "(5x4)", while a range of 2 to 6 prints "2-6" with no
            // multiplier and no subtext.
            if (Power.ArmorDamageMin > 0f)
            {
                if (Power.ArmorDamageMin == Power.ArmorDamageMax)
                {
                    if (Power.NumAttacks > 1)
                    {
                        armorDamageText.text = string.Format("{0:0}", (Power.ArmorDamageMin * Power.NumAttacks));
                        subtextText = string.Format("(<#{0}>{1:0}</color>x{2})", UIColours.ARMOR_COLOUR_HEX, Power.ArmorDamageMin, Power.NumAttacks);
                    }
                    else
                    {
                        armorDamageText.text = Power.ArmorDamageMin.ToString("0");
                    }
                }
                else
                {
                    armorDamageText.text = Power.ArmorDamageMin.ToString("0") + "-" + Power.ArmorDamageMax.ToString("0");
                }

                armorDamageSection.SetActive(true);

                if (armorDamageSubtextSection != null && armorDamageSubtextText != null)
                {
                    armorDamageSubtextText.text = subtextText;
                    armorDamageSubtextSection.SetActive(!string.IsNullOrEmpty(subtextText));
                }
            }
            else
            {
                armorDamageSection.SetActive(false);
                if (armorDamageSubtextSection != null)
                {
                    armorDamageSubtextSection.SetActive(false);
                }
            }


            // interrupt damage
            subtextText = string.Empty;
            // The interrupt row needs a positive minimum together with either no combat power or a
            // unit that is not an enemy; its formatting follows the same pattern as the armor row.
            if ((CombatUnitPower == null || !CombatUnitPower.Unit.IsEnemyUnit) && Power.InterruptDamageMin > 0f)
            {
                if (Power.InterruptDamageMin == Power.InterruptDamageMax)
                {
                    if (Power.NumAttacks > 1)
                    {
                        interruptDamageText.text = string.Format("{0:0}", (Power.InterruptDamageMin * Power.NumAttacks));
                        subtextText = string.Format("(<#{0}>{1:0}</color>x{2})", "FFFFFF", Power.InterruptDamageMin, Power.NumAttacks);
                    }
                    else
                    {
                        interruptDamageText.text = Power.InterruptDamageMin.ToString("0");
                    }
                }
                else
                {
                    interruptDamageText.text = Power.InterruptDamageMin.ToString("0") + "-" + Power.InterruptDamageMax.ToString("0");
                }

                interruptDamageSection.SetActive(true);

                if (interruptDamageSubtextSection != null && interruptDamageSubtextText != null)
                {
                    interruptDamageSubtextText.text = subtextText;
                    interruptDamageSubtextSection.SetActive(!string.IsNullOrEmpty(subtextText));
                }
            }
            else
            {
                interruptDamageSection.SetActive(false);
                if (interruptDamageSubtextSection != null)
                {
                    interruptDamageSubtextSection.SetActive(false);
                }
            }



            // activeSelf reads each row's own flag, so the root's visibility follows the three
            // rows just set, whatever their parents' state.
            damageSectionRoot.SetActive(damageSection.activeSelf || armorDamageSection.activeSelf || interruptDamageSection.activeSelf);
        }

        /// <summary>
        /// Sets the four modifier rows without checking the configuration. For the damage-versus
        /// modifiers, a negative value shows its magnitude in the loss colour and a positive value
        /// shows 100 plus the modifier in the gain colour: -30 shows 30 and +25 shows 125.
        /// </summary>
        private void UpdateEnemyDamageBreakdown()
        {
            if (Power == null)
            {
                return;
            }


            if (damageVsShieldsText != null)
            {
                damageVsShieldsRoot.SetActive(Power.ShieldDamageModPercent != 0f);
                // Zero hides the root but still writes the neutral 100 in white, so the text is
                // never left stale.
                if (Power.ShieldDamageModPercent == 0f)
                {
                    damageVsShieldsText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"), 100);
                    damageVsShieldsText.color = Color.white;
                }
                else if (Power.ShieldDamageModPercent < 0f)
                {
                    damageVsShieldsText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"), ((-Power.ShieldDamageModPercent).ToString("0")));
                    damageVsShieldsText.color = lossColour;
                }
                else if (Power.ShieldDamageModPercent > 0f)
                {
                    damageVsShieldsText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"), ((100f + Power.ShieldDamageModPercent).ToString("0")));
                    damageVsShieldsText.color = gainColour;
                }
            }
            if (damageVsHealthText != null)
            {
                damageVsHealthRoot.SetActive(Power.HealthDamageModPercent != 0f);
                if (Power.HealthDamageModPercent == 0f)
                {
                    damageVsHealthText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"), 100);
                    damageVsHealthText.color = Color.white;
                }
                else if (Power.HealthDamageModPercent < 0f)
                {
                    damageVsHealthText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"), ((-Power.HealthDamageModPercent).ToString("0")));
                    damageVsHealthText.color = lossColour;
                }
                else if (Power.HealthDamageModPercent > 0f)
                {
                    damageVsHealthText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"), ((100f + Power.HealthDamageModPercent).ToString("0")));
                    damageVsHealthText.color = gainColour;
                }
            }
            if (shieldPiercingText != null)
            {
                // The piercing rows show the value as it is, so -20 keeps its minus sign, unlike
                // the damage modifiers above, which show the magnitude.
                shieldPiercingRoot.SetActive(Power.ShieldPiercingPercent != 0f);
                if (Power.ShieldPiercingPercent == 0f)
                {
                    shieldPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), 0);
                    shieldPiercingText.color = Color.white;
                }
                else if (Power.ShieldPiercingPercent < 0f)
                {
                    shieldPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), (Power.ShieldPiercingPercent).ToString("0"));
                    shieldPiercingText.color = lossColour;
                }
                else if (Power.ShieldPiercingPercent > 0f)
                {
                    shieldPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), (Power.ShieldPiercingPercent).ToString("0"));
                    shieldPiercingText.color = gainColour;
                }
            }
            if (armorPiercingText != null)
            {
                armorPiercingRoot.SetActive(Power.ArmorPiercingPercent != 0f);
                if (Power.ArmorPiercingPercent == 0f)
                {
                    armorPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), 0);
                    armorPiercingText.color = Color.white;
                }
                else if (Power.ArmorPiercingPercent < 0f)
                {
                    armorPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), (Power.ArmorPiercingPercent).ToString("0"));
                    armorPiercingText.color = lossColour;
                }
                else if (Power.ArmorPiercingPercent > 0f)
                {
                    armorPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), (Power.ArmorPiercingPercent).ToString("0"));
                    armorPiercingText.color = gainColour;
                }
            }
        }

        /// <summary>
        /// Rebuilds the exploit cells. The pool and the name list are cleared first, so stale cells
        /// disappear even when the layout is not Enemy.
        /// </summary>
        private void UpdateEnemyExploits()
        {
            if (Power == null || exploitsPool == null)
            {
                return;
            }

            exploitsPool.Clear<ExploitDescriptionCell>();
            visibleExploitNames.Clear();

            if (CurrentConfiguration != Configuration.Enemy)
            {
                return;
            }

            if (Power.Vulnerabilities != null && Power.Vulnerabilities.Count > 0)
            {
                foreach (var vulnerability in Power.Vulnerabilities)
                {
                    // A vulnerability qualifies when it lacks the hidden tag, has the default tag,
                    // has a name not yet shown and a nonzero damage modifier; the first entry with
                    // a given name wins.
                    if (!vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_HIDDEN) && vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_DEFAULT) && !visibleExploitNames.Contains(vulnerability.Name) && vulnerability.VulnerabilityData.modDamagePercent != 0f)
                    {
                        visibleExploitNames.Add(vulnerability.Name);

                        ExploitDescriptionCell cell = exploitsPool.Obtain<ExploitDescriptionCell>();
                        // The format string gets the modifier rounded to a whole number and an
                        // empty string as its second argument.
                        string propertyString = string.Format(Game.GetUIString("combatPowerDescriptionPanelExploit"), vulnerability.VulnerabilityData.modDamagePercent.ToString("0"), string.Empty);
                        // Positive modifiers use the gain colour and negative ones the loss
                        // colour.
                        cell.Configure(vulnerability.Effect, propertyString, vulnerability.VulnerabilityData.modDamagePercent > 0f ? gainColour : lossColour);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the vulnerability cells using the same clear-then-refill pattern as the
        /// exploits, but with different filters.
        /// </summary>
        private void UpdateEnemyVulnerabilities()
        {
            if (Power == null || vulnerabilitiesPool == null)
            {
                return;
            }

            vulnerabilitiesPool.Clear<VulnerabilityDescriptionCell>();
            visibleVulnerabilityNames.Clear();

            if (CurrentConfiguration != Configuration.Enemy)
            {
                return;
            }

            if (Power.Vulnerabilities != null && Power.Vulnerabilities.Count > 0)
            {
                foreach (var vulnerability in Power.Vulnerabilities)
                {
                    // A vulnerability qualifies when it lacks the hidden tag, has the damage tag,
                    // has a name not yet shown and has a non-empty icon name; each cell then
                    // configures itself from the vulnerability.
                    if (!vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_HIDDEN) && vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_DAMAGE) && !visibleVulnerabilityNames.Contains(vulnerability.Name) && !string.IsNullOrEmpty(vulnerability.VulnerabilityData.icon))
                    {
                        visibleVulnerabilityNames.Add(vulnerability.Name);

                        VulnerabilityDescriptionCell cell = vulnerabilitiesPool.Obtain<VulnerabilityDescriptionCell>();
                        cell.Configure(vulnerability);
                    }
                }
            }
        }

        /// <summary>
        /// Sets up the enemy transfer row. The groups are checked in the order health, shield,
        /// armor, energy, and within each group an absolute value takes precedence over a
        /// percentage. Every later nonzero group overwrites the text, icon and direction flags, so
        /// only the last one shows: TransferHealthAbsolute 10 with TransferShieldPercent -20 ends
        /// as "20%" with the shield icon and only the from-target arrow.
        /// </summary>
        private void UpdateEnemyTransfer()
        {
            if (Power == null)
            {
                return;
            }

            // The target icon and the self and random sections are set even outside the Enemy
            // layout; only the outer section checks it.
            if (enemyTransferTargetIcon != null)
            {
                enemyTransferTargetIcon.sprite = UIAtlasController.GetCombatTargetSprite(Power);
                enemyTransferTargetIcon.color = Power.Hostility == Engine.Power.PowerHostility.Ally ? UIColours.ALLY_COLOUR : UIColours.ENEMY_COLOUR;
            }
            // The random section covers both the Random and the OtherRandom targets.
            enemyTransferSelfTargetSection.SetActive(Power.Target == Engine.Power.PowerTarget.Self);
            enemyTransferRandomTargetSection.SetActive((Power.Target == Engine.Power.PowerTarget.Random || Power.Target == Engine.Power.PowerTarget.OtherRandom));


            bool hasPositiveTransfer = false;
            bool hasNegativeTransfer = false;

            if (Power.TransferHealthAbsolute != 0f)
            {
                hasPositiveTransfer = Power.TransferHealthAbsolute > 0f;
                hasNegativeTransfer = Power.TransferHealthAbsolute < 0f;
                // The text shows the magnitude; the sign is carried only by the to-target and
                // from-target arrows.
                enemyTransferText.text = Mathf.Abs(Power.TransferHealthAbsolute).ToString("0");
                enemyTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH);
                enemyTransferIcon.color = UIColours.HEAL_COLOUR;
                enemyTransferText.color = UIColours.HEAL_COLOUR;

            }
            else if (Power.TransferHealthPercent != 0f)
            {
                hasPositiveTransfer = Power.TransferHealthPercent > 0f;
                hasNegativeTransfer = Power.TransferHealthPercent < 0f;
                enemyTransferText.text = string.Format("{0}%", Mathf.Abs(Power.TransferHealthPercent).ToString("0"));
                enemyTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH);
                enemyTransferIcon.color = UIColours.HEAL_COLOUR;
                enemyTransferText.color = UIColours.HEAL_COLOUR;
            }

            if (Power.TransferShieldAbsolute != 0f)
            {
                hasPositiveTransfer = Power.TransferShieldAbsolute > 0f;
                hasNegativeTransfer = Power.TransferShieldAbsolute < 0f;
                enemyTransferText.text = Mathf.Abs(Power.TransferShieldAbsolute).ToString("0");
                enemyTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD);
                enemyTransferIcon.color = UIColours.SHIELD_COLOUR;
                enemyTransferText.color = UIColours.SHIELD_COLOUR;

            }
            else if (Power.TransferShieldPercent != 0f)
            {
                hasPositiveTransfer = Power.TransferShieldPercent > 0f;
                hasNegativeTransfer = Power.TransferShieldPercent < 0f;
                enemyTransferText.text = string.Format("{0}%", Mathf.Abs(Power.TransferShieldPercent).ToString("0"));
                enemyTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD);
                enemyTransferIcon.color = UIColours.SHIELD_COLOUR;
                enemyTransferText.color = UIColours.SHIELD_COLOUR;
            }

            if (Power.TransferArmorAbsolute != 0f)
            {
                hasPositiveTransfer = Power.TransferArmorAbsolute > 0f;
                hasNegativeTransfer = Power.TransferArmorAbsolute < 0f;
                enemyTransferText.text = Mathf.Abs(Power.TransferArmorAbsolute).ToString("0");
                enemyTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR);
                enemyTransferIcon.color = UIColours.ARMOR_COLOUR;
                enemyTransferText.color = UIColours.ARMOR_COLOUR;
            }
            else if (Power.TransferArmorPercent != 0f)
            {
                hasPositiveTransfer = Power.TransferArmorPercent > 0f;
                hasNegativeTransfer = Power.TransferArmorPercent < 0f;
                enemyTransferText.text = string.Format("{0}%", Mathf.Abs(Power.TransferArmorPercent).ToString("0"));
                enemyTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR);
                enemyTransferIcon.color = UIColours.ARMOR_COLOUR;
                enemyTransferText.color = UIColours.ARMOR_COLOUR;
            }

            if (Power.TransferEnergyAbsolute != 0f)
            {
                hasPositiveTransfer = Power.TransferEnergyAbsolute > 0f;
                hasNegativeTransfer = Power.TransferEnergyAbsolute < 0f;
                enemyTransferText.text = Mathf.Abs(Power.TransferEnergyAbsolute).ToString("0");
                enemyTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ENERGY);
                enemyTransferIcon.color = Color.white;
                enemyTransferText.color = Color.white;
            }
            else if (Power.TransferEnergyPercent != 0f)
            {
                hasPositiveTransfer = Power.TransferEnergyPercent > 0f;
                hasNegativeTransfer = Power.TransferEnergyPercent < 0f;
                enemyTransferText.text = string.Format("{0}%", Mathf.Abs(Power.TransferEnergyPercent).ToString("0"));
                enemyTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ENERGY);
                enemyTransferIcon.color = Color.white;
                enemyTransferText.color = Color.white;
            }

            enemyTransferToTargetArrow.SetActive(hasPositiveTransfer);
            enemyTransferFromTargetArrow.SetActive(hasNegativeTransfer);
            // Visible only in the Enemy layout and only when the surviving direction flags hold a
            // nonzero transfer.
            enemyTransferSection.SetActive((hasNegativeTransfer || hasPositiveTransfer) && CurrentConfiguration == Configuration.Enemy);
        }

        /// <summary>
        /// Fills the enemy heal and energy rows. Each row is shown only in the Enemy layout and
        /// only when its value passes a threshold of 1 (gains) or -1 (energy damage), but its text
        /// is written in every case.
        /// </summary>
        private void UpdateEnemyStatGains()
        {
            if (Power == null)
            {
                return;
            }

            if (healHealthSection != null)
            {
                healHealthSection.SetActive(Power.Heal >= 1f && CurrentConfiguration == Configuration.Enemy);
                healHealthText.text = Power.Heal.ToString("0");
            }

            if (healShieldSection != null)
            {
                healShieldSection.SetActive(Power.ShieldGain >= 1f && CurrentConfiguration == Configuration.Enemy);
                healShieldText.text = Power.ShieldGain.ToString("0");
            }

            if (healArmorSection != null)
            {
                healArmorSection.SetActive(Power.ArmorGain >= 1f && CurrentConfiguration == Configuration.Enemy);
                healArmorText.text = Power.ArmorGain.ToString("0");
            }


            // energy
            Sprite energyIcon = Power.EnergyTargetType != null ? GameController.UIAtlasController.GetEnergySprite(Power.EnergyTargetType.icon) : null;
            // All energy rows share the target energy type's icon and colour; without an energy
            // type the icon is null and the colour white, and an unparseable colour also falls
            // back to white.
            Color energyColour = Color.white;
            if (Power.EnergyTargetType != null)
            {
                if (!ColorUtility.TryParseHtmlString(Power.EnergyTargetType.colour, out energyColour)) energyColour = Color.white;
            }

            if (energyGainSection != null)
            {
                energyGainSection.SetActive(Power.EnergyGainAbsolute >= 1f && CurrentConfiguration == Configuration.Enemy);
                energyGainText.text = string.Format("{0:0}", Power.EnergyGainAbsolute);
                energyGainIcon.sprite = energyIcon;
                energyGainText.color = energyColour;
                energyGainIcon.color = energyColour;
            }

            if (energyGainPercentSection != null)
            {
                energyGainPercentSection.SetActive(Power.EnergyGainPercent >= 1f && CurrentConfiguration == Configuration.Enemy);
                energyGainPercentText.text = string.Format("{0:0}%", Power.EnergyGainPercent);
                energyGainPercentIcon.sprite = energyIcon;
                energyGainPercentText.color = energyColour;
                energyGainPercentIcon.color = energyColour;
            }

            if (energyDamageSection != null)
            {
                // Energy damage values are expected to be negative: -15 shows the row with text
                // "-15", while -0.5 hides it.
                energyDamageSection.SetActive(Power.EnergyDamageAbsolute <= -1f && CurrentConfiguration == Configuration.Enemy);
                energyDamageText.text = string.Format("{0:0}", Power.EnergyDamageAbsolute);
                energyDamageIcon.sprite = energyIcon;
                energyDamageText.color = energyColour;
                energyDamageIcon.color = energyColour;
            }

            if (energyDamagePercentSection != null)
            {
                energyDamagePercentSection.SetActive(Power.EnergyDamagePercent <= -1f && CurrentConfiguration == Configuration.Enemy);
                energyDamagePercentText.text = string.Format("{0:0}%", Power.EnergyDamagePercent);
                energyDamagePercentIcon.sprite = energyIcon;
                energyDamagePercentText.color = energyColour;
                energyDamagePercentIcon.color = energyColour;
            }

        }




        /// <summary>
        /// Hides the three hero sections and the attack vulnerability label, then re-enables the
        /// one that matches the configuration; in the Enemy and None layouts everything stays
        /// hidden.
        /// </summary>
        private void UpdateHeroConfiguration()
        {
            if (heroDamageSection != null)
            {
                heroDamageSection.SetActive(false);
            }

            if (heroHealSection != null)
            {
                heroHealSection.SetActive(false);
            }

            if (heroBuffSection != null)
            {
                heroBuffSection.SetActive(false);
            }


            if (heroAttackVulnerabilitySection != null)
            {
                heroAttackVulnerabilitySection.SetActive(false);
            }

            if (CurrentConfiguration == Configuration.HeroAttack)
            {
                heroDamageSection.SetActive(true);

                // Only the first vulnerability with the attack tag fills the label; the loop stops
                // there.
                foreach (var vulnerability in Power.Vulnerabilities)
                {
                    if (vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_ATTACK))
                    {
                        if (heroAttackVulnerabilitySection != null)
                        {
                            heroAttackVulnerabilitySection.SetActive(true);
                        }

                        heroAttackVulnerabilityText.text = vulnerability.Name;
                        break;
                    }
                }

                string subtextText = string.Empty;
                // Uses the same damage formula and subtext rules as the enemy health damage row,
                // for example Unit.Damage 40, DamageMin 150 and 3 attacks give "180" and "(60x3)".
                if (Power.DamageMax > 0f)
                {
                    if (Power.DamageMin == Power.DamageMax)
                    {
                        float minDamage = Power.Unit.Damage * Power.DamageMin * 0.01f;
                        if (Power.NumAttacks > 1)
                        {
                            heroDamageText.text = string.Format("{0:0}", (minDamage * Power.NumAttacks));
                            subtextText = string.Format("(<#{0}>{1:0}</color>x{2})", UIColours.HEALTH_COLOUR_HEX, minDamage, Power.NumAttacks);
                        }
                        else
                        {
                            heroDamageText.text = minDamage.ToString("0");
                        }
                    }
                    else
                    {
                        float minDamage = Power.Unit.Damage * Power.DamageMin * 0.01f;
                        float maxDamage = Power.Unit.Damage * Power.DamageMax * 0.01f;

                        if (Power.NumAttacks > 1)
                        {
                            heroDamageText.text = string.Format("{0:0}-{1:0}", (minDamage * Power.NumAttacks), (maxDamage * Power.NumAttacks));
                            subtextText = string.Format("({0:0}-{1:0} x{2})", minDamage, maxDamage, Power.NumAttacks);
                        }
                        else
                        {
                            heroDamageText.text = string.Format("{0:0}-{1:0}", minDamage, maxDamage);
                        }
                    }

                    if (heroDamageSubtextSection != null && heroDamageSubtext != null)
                    {
                        heroDamageSubtext.text = subtextText;
                        heroDamageSubtextSection.SetActive(!string.IsNullOrEmpty(subtextText));
                    }
                }
            }
            else if (CurrentConfiguration == Configuration.HeroHeal)
            {
                heroHealSection.SetActive(true);

                // Shows the first positive gain in the order health, shield, armor, absolute
                // energy, energy percent. SetCurrentConfiguration chose HeroHeal from these same
                // five tests, so one branch always runs.
                if (Power.Heal > 0f)
                {
                    heroHealText.text = Power.Heal.ToString("0");
                    heroHealIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH);
                    heroHealText.color = UIColours.HEAL_COLOUR;
                    heroHealIcon.color = UIColours.HEAL_COLOUR;
                }
                else if (Power.ShieldGain > 0f)
                {
                    heroHealText.text = Power.ShieldGain.ToString("0");
                    heroHealIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD);
                    heroHealText.color = UIColours.SHIELD_COLOUR;
                    heroHealIcon.color = UIColours.SHIELD_COLOUR;
                }
                else if (Power.ArmorGain > 0f)
                {
                    heroHealText.text = Power.ArmorGain.ToString("0");
                    heroHealIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR);
                    heroHealText.color = UIColours.ARMOR_COLOUR;
                    heroHealIcon.color = UIColours.ARMOR_COLOUR;
                }
                else if (Power.EnergyGainAbsolute > 0f)
                {
                    heroHealText.text = Power.EnergyGainAbsolute.ToString("0");
                    heroHealIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ENERGY);
                    heroHealText.color = Color.white;
                    heroHealIcon.color = Color.white;
                }
                else if (Power.EnergyGainPercent > 0f)
                {
                    heroHealText.text = string.Format("{0}%", Power.EnergyGainPercent.ToString("0"));
                    heroHealIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ENERGY);
                    heroHealText.color = Color.white;
                    heroHealIcon.color = Color.white;
                }
            }
            else if (CurrentConfiguration == Configuration.HeroOther)
            {
                // The section is hidden when the power applies no effects; otherwise only the
                // first applied effect's category icon and name are shown.
                heroBuffSection.SetActive(Power.EffectsApplied.Count > 0);
                if (Power.EffectsApplied.Count > 0)
                {
                    heroBuffIcon.sprite = GameController.UIAtlasController.GetEffectCategorySprite(Power.EffectsApplied[0].Category.sprite);
                    heroBuffText.text = Power.EffectsApplied[0].Name;
                }
            }
        }

        /// <summary>
        /// Picks one target set (icon, self section, random section) from the configuration: the
        /// damage set for HeroAttack, the heal set for HeroHeal and the buff set otherwise. The
        /// icon is tinted with the ally or enemy colour by the power's hostility. Does nothing in
        /// the Enemy layout.
        /// </summary>
        private void UpdateHeroTargetIcon()
        {
            if (Power == null)
            {
                return;
            }

            if (CurrentConfiguration == Configuration.Enemy)
            {
                return;
            }

            Image targetIcon = CurrentConfiguration == Configuration.HeroAttack ?
                heroDamageTargetIcon :
                (CurrentConfiguration == Configuration.HeroHeal ?
                    heroHealTargetIcon :
                    heroBuffTargetIcon);
            if (targetIcon != null)
            {
                targetIcon.sprite = UIAtlasController.GetCombatTargetSprite(Power);
                targetIcon.color = Power.Hostility == Engine.Power.PowerHostility.Ally ? UIColours.ALLY_COLOUR : UIColours.ENEMY_COLOUR;
            }

            GameObject selfSection = CurrentConfiguration == Configuration.HeroAttack ?
                heroDamageSelfTargetSection :
                (CurrentConfiguration == Configuration.HeroHeal ?
                    heroHealSelfTargetSection :
                    heroBuffSelfTargetSection);
            if (selfSection != null)
            {
                selfSection.SetActive(Power.Target == Engine.Power.PowerTarget.Self);
            }

            GameObject randomSection = CurrentConfiguration == Configuration.HeroAttack ?
                heroDamageRandomTargetSection :
                (CurrentConfiguration == Configuration.HeroHeal ?
                    heroHealRandomTargetSection :
                    heroBuffRandomTargetSection);
            if (randomSection != null)
            {
                // Random and OtherRandom targets both count as random here.
                randomSection.SetActive((Power.Target == Engine.Power.PowerTarget.Random || Power.Target == Engine.Power.PowerTarget.OtherRandom));
            }
        }

        /// <summary>
        /// Hero counterpart of UpdateEnemyTransfer, with the same precedence: absolute before
        /// percentage within a group, and later groups overwriting earlier ones. The section is
        /// visible only with a nonzero surviving transfer outside the Enemy layout.
        /// </summary>
        private void UpdateHeroTransfer()
        {
            if (Power == null)
            {
                return;
            }

            if (heroTransferTargetIcon != null)
            {
                heroTransferTargetIcon.sprite = UIAtlasController.GetCombatTargetSprite(Power);
                heroTransferTargetIcon.color = Power.Hostility == Engine.Power.PowerHostility.Ally ? UIColours.ALLY_COLOUR : UIColours.ENEMY_COLOUR;
            }
            // The self and random sections are set on every call, whatever the layout.
            heroTransferSelfTargetSection.SetActive(Power.Target == Engine.Power.PowerTarget.Self);
            heroTransferRandomTargetSection.SetActive((Power.Target == Engine.Power.PowerTarget.Random || Power.Target == Engine.Power.PowerTarget.OtherRandom));


            bool hasPositiveTransfer = false;
            bool hasNegativeTransfer = false;

            if (Power.TransferHealthAbsolute != 0f)
            {
                hasPositiveTransfer = Power.TransferHealthAbsolute > 0f;
                hasNegativeTransfer = Power.TransferHealthAbsolute < 0f;
                heroTransferText.text = Mathf.Abs(Power.TransferHealthAbsolute).ToString("0");
                heroTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH);
                heroTransferIcon.color = UIColours.HEAL_COLOUR;
                heroTransferText.color = UIColours.HEAL_COLOUR;
            }
            else if (Power.TransferHealthPercent != 0f)
            {
                hasPositiveTransfer = Power.TransferHealthPercent > 0f;
                hasNegativeTransfer = Power.TransferHealthPercent < 0f;
                heroTransferText.text = string.Format("{0}%", Mathf.Abs(Power.TransferHealthPercent).ToString("0"));
                heroTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_HEALTH);
                heroTransferIcon.color = UIColours.HEAL_COLOUR;
                heroTransferText.color = UIColours.HEAL_COLOUR;
            }

            if (Power.TransferShieldAbsolute != 0f)
            {
                hasPositiveTransfer = Power.TransferShieldAbsolute > 0f;
                hasNegativeTransfer = Power.TransferShieldAbsolute < 0f;
                heroTransferText.text = Mathf.Abs(Power.TransferShieldAbsolute).ToString("0");
                heroTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD);
                heroTransferIcon.color = UIColours.SHIELD_COLOUR;
                heroTransferText.color = UIColours.SHIELD_COLOUR;
            }
            else if (Power.TransferShieldPercent != 0f)
            {
                hasPositiveTransfer = Power.TransferShieldPercent > 0f;
                hasNegativeTransfer = Power.TransferShieldPercent < 0f;
                heroTransferText.text = string.Format("{0}%", Mathf.Abs(Power.TransferShieldPercent).ToString("0"));
                heroTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_SHIELD);
                heroTransferIcon.color = UIColours.SHIELD_COLOUR;
                heroTransferText.color = UIColours.SHIELD_COLOUR;
            }

            if (Power.TransferArmorAbsolute != 0f)
            {
                hasPositiveTransfer = Power.TransferArmorAbsolute > 0f;
                hasNegativeTransfer = Power.TransferArmorAbsolute < 0f;
                heroTransferText.text = Mathf.Abs(Power.TransferArmorAbsolute).ToString("0");
                heroTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR);
                heroTransferIcon.color = UIColours.ARMOR_COLOUR;
                heroTransferText.color = UIColours.ARMOR_COLOUR;
            }
            else if (Power.TransferArmorPercent != 0f)
            {
                hasPositiveTransfer = Power.TransferArmorPercent > 0f;
                hasNegativeTransfer = Power.TransferArmorPercent < 0f;
                heroTransferText.text = string.Format("{0}%", Mathf.Abs(Power.TransferArmorPercent).ToString("0"));
                heroTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ARMOR);
                heroTransferIcon.color = UIColours.ARMOR_COLOUR;
                heroTransferText.color = UIColours.ARMOR_COLOUR;
            }

            if (Power.TransferEnergyAbsolute != 0f)
            {
                hasPositiveTransfer = Power.TransferEnergyAbsolute > 0f;
                hasNegativeTransfer = Power.TransferEnergyAbsolute < 0f;
                heroTransferText.text = Mathf.Abs(Power.TransferEnergyAbsolute).ToString("0");
                heroTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ENERGY);
                heroTransferIcon.color = Color.white;
                heroTransferText.color = Color.white;
            }
            else if (Power.TransferEnergyPercent != 0f)
            {
                hasPositiveTransfer = Power.TransferEnergyPercent > 0f;
                hasNegativeTransfer = Power.TransferEnergyPercent < 0f;
                heroTransferText.text = string.Format("{0}%", Mathf.Abs(Power.TransferEnergyPercent).ToString("0"));
                heroTransferIcon.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(UIResourcePaths.ICON_ENERGY);
                heroTransferIcon.color = Color.white;
                heroTransferText.color = Color.white;
            }

            heroTransferToTargetArrow.SetActive(hasPositiveTransfer);
            heroTransferFromTargetArrow.SetActive(hasNegativeTransfer);
            heroTransferSection.SetActive((hasNegativeTransfer || hasPositiveTransfer) && CurrentConfiguration != Configuration.Enemy);
        }

        /// <summary>
        /// Hides the squad focus row in the Enemy layout or when no power is set; otherwise it is
        /// shown only for a nonzero cost.
        /// </summary>
        private void UpdateHeroSquadFocus()
        {
            if (Power == null || CurrentConfiguration == Configuration.Enemy)
            {
                if (squadFocusSection != null)
                {
                    squadFocusSection.SetActive(false);
                }
                return;
            }

            if (squadFocusSection == null || squadFocusText == null)
            {
                return;
            }

            squadFocusSection.SetActive(Power.SquadFocusCost != 0);
            // The minus sign is prefixed by the format, so a cost of 2 shows as "-2".
            squadFocusText.text = string.Format("-{0}", Power.SquadFocusCost);
        }

        /// <summary>
        /// Needs a combat power as well as a power, because the text colour depends on whether the
        /// unit has enough energy; it turns red when HasSufficientEnergy returns false.
        /// </summary>
        private void UpdateHeroEnergyUse()
        {
            if (Power == null || CombatUnitPower == null || CurrentConfiguration == Configuration.Enemy)
            {
                if (energyUseSection != null)
                {
                    energyUseSection.SetActive(false);
                }
                return;
            }

            if (energyUseSection == null || energyUseText == null || energyUseIcon == null)
            {
                return;
            }

            bool active = Power.EnergyUse != 0f;
            energyUseSection.SetActive(active);
            if (active)
            {
                Color energyUseColor = Color.white;
                // An energy type colour that fails to parse falls back to white.
                if (!ColorUtility.TryParseHtmlString(Power.EnergyType.colour, out energyUseColor)) energyUseColor = Color.white;
                string sign = (Power.EnergyUse > 0f ? "+" : string.Empty);
                // The int cast truncates toward zero, so 12.7 shows "+12" and -3.5 shows "-3";
                // negatives get their minus sign from the integer itself, so only positives need
                // the explicit "+".
                energyUseText.text = string.Format("{0}{1}", sign, (int)Power.EnergyUse);
                energyUseText.color = CombatUnitPower.HasSufficientEnergy() ? energyUseColor : Color.red;
                energyUseIcon.color = energyUseColor;
                energyUseIcon.sprite = UIAtlasController.GetEnergySprite(Power.EnergyType.icon);
            }
        }

        /// <summary>
        /// Shows the cooldown for hero layouts, counting ExecutionTime plus CooldownTime in blocks
        /// of 60.
        /// </summary>
        private void UpdateHeroCooldown()
        {
            if (Power == null)
            {
                return;
            }

            // cooldown
            if (Power.CooldownTime > 0 && CurrentConfiguration != Configuration.Enemy)
            {
                int cooldownTurns = Power.ExecutionTime + Power.CooldownTime;
                // Exact multiples of 60 are reduced by one before the floor division, so 120 gives
                // 1, 121 gives 2, 90 gives 1 and 60 gives 0.
                if ((cooldownTurns % 60) == 0)
                {
                    --cooldownTurns;
                }
                cooldownTurns = Mathf.FloorToInt(cooldownTurns / 60f);
                // The integer is converted through the shared pooled-string helper rather than a
                // fresh ToString call.
                cooldownText.text = Tools.GetPooledStringFromInt(cooldownTurns);

                cooldownSection.SetActive(true);
            }
            else
            {
                cooldownSection.SetActive(false);
            }
        }

        private void UpdateHeroCancelPowerButton()
        {
            if (cancelPowerButton == null )
            {
                return;
            }

            // Without a combat context there is no unit to check, so the button is hidden.
            if (CombatUnitPower == null)
            {
                cancelPowerButton.SetVisible(false);
                return;
            }

            // only show the cancel button if:
            // -- the unit is executing AND the unit is player-owned AND the current input scheme allows it
            CombatUnit player = CombatUnitPower.Unit;
            // All three conditions are needed: a unit, an Executing state and player ownership.
            cancelPowerButton.SetVisible((player != null && 
                player.State == CombatUnit.UnitState.Executing && 
                player.IsPlayerUnit));
        }



        #endregion



        #region Tools


        /// <summary>
        /// Chooses the layout by precedence: an enemy unit wins over everything, then a positive
        /// DamageMin gives HeroAttack, then any positive heal, shield, armor or energy gain gives
        /// HeroHeal, and anything else gives HeroOther. A power with DamageMin 10 and Heal 5 is
        /// therefore HeroAttack, and its heal is not shown in the hero layout.
        /// </summary>
        private void SetCurrentConfiguration()
        {
            // Reads CombatUnitPower.Unit directly, so a combat power is expected to have a unit.
            if (CombatUnitPower != null && CombatUnitPower.Unit.IsEnemyUnit)
            {
                CurrentConfiguration = Configuration.Enemy;
            }
            else if (Power != null)
            {
                if (Power.DamageMin > 0f)
                {
                    CurrentConfiguration = Configuration.HeroAttack;
                }
                else if (Power.Heal > 0f || Power.ShieldGain > 0f || Power.ArmorGain > 0 || Power.EnergyGainAbsolute > 0f || Power.EnergyGainPercent > 0f)
                {
                    CurrentConfiguration = Configuration.HeroHeal;
                }
                else
                {
                    CurrentConfiguration = Configuration.HeroOther;
                }
            }
            else
            {
                // None is reached only when no power is set and there is no enemy combat unit.
                CurrentConfiguration = Configuration.None;
            }
        }



        #endregion
    }
}
