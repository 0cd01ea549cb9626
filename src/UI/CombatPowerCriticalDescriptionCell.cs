/*
 * Fills a combat power description cell with the critical-hit version of a power's effects:
 * critical damage, a damage-modifier breakdown, exploit and vulnerability badges, resource
 * transfers, energy damage and special flags. Callers first pass a power through one of the two
 * SetPower overloads, then call UpdateView. UpdateView clears IsShowingContent and runs each
 * section updater in a fixed order; any section that ends up visible sets the flag back to true.
 * When the power belongs to an enemy unit, the breakdown, exploit, vulnerability, energy damage
 * and force interrupt sections stay hidden, while damage, transfers and stat heals follow their
 * own rules.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;

namespace Peltetix.SRRW.UI
{

    /// <summary>
    /// Every public method first calls Init when isInitialized is false, so the cell can be
    /// configured before the base class has run its own setup.
    /// </summary>
    public class CombatPowerCriticalDescriptionCell : AnimatingPanel
    {
        /// <summary>
        /// The power whose critical values are shown. It is null after SetPower receives a null
        /// CombatUnitPower, and every updater except UpdateTransfers then returns before touching
        /// the UI.
        /// </summary>
        public UnitPower Power { get; private set; }
        /// <summary>
        /// Set only by the CombatUnitPower overload of SetPower. The UnitPower overload resets it
        /// to null, so no combat context carries over from an earlier configuration.
        /// </summary>
        public CombatUnitPower CombatUnitPower { get; private set; }
        /// <summary>
        /// When true, the updaters hide the breakdown, exploit, vulnerability, energy damage and
        /// force interrupt content, leaving only the damage figures and transfers for enemy powers.
        /// </summary>
        public bool IsEnemyConfiguration { get; private set; }

        /// <summary>
        /// False after an UpdateView in which no section became visible, so a caller can read it to
        /// hide a cell that would otherwise be empty.
        /// </summary>
        public bool IsShowingContent { get; private set; }

        /// <summary>
        /// Each of the three damage kinds has a section GameObject that is toggled and a text that
        /// is filled. damageSectionRoot is active only while at least one of those sections is.
        /// </summary>
        [Header("Damage")]
        [SerializeField]
        private GameObject damageSectionRoot;
        [SerializeField]
        private GameObject damageSection;
        [SerializeField]
        private TextMeshProUGUI damageText;
        [SerializeField]
        private GameObject armorDamageSection;
        [SerializeField]
        private TextMeshProUGUI armorDamageText;
        [SerializeField]
        private GameObject timeDamageSection;
        [SerializeField]
        private TextMeshProUGUI timeDamageText;

        /// <summary>
        /// The subtext fields may be left unassigned. Each use is null-checked, whereas the main
        /// damage sections above are used without checks and so must be assigned.
        /// </summary>
        [Header("Damage Subtext")]
        [SerializeField]
        private GameObject damageSubtextSection;
        [SerializeField]
        private TextMeshProUGUI damageSubtextText;
        [SerializeField]
        private GameObject armorDamageSubtextSection;
        [SerializeField]
        private TextMeshProUGUI armorDamageSubtextText;
        [SerializeField]
        private GameObject timeDamageSubtextSection;
        [SerializeField]
        private TextMeshProUGUI timeDamageSubtextText;


        /// <summary>
        /// Each breakdown row has a root that is shown only for a non-zero modifier, and a text
        /// that is filled only when that text is assigned.
        /// </summary>
        [Header("Damage Breakdown")]
        [SerializeField]
        private GameObject damageBreakdownSection;
        [SerializeField]
        private GameObject damageVsShieldsRoot;
        [SerializeField]
        private GameObject damageVsHealthRoot;
        [SerializeField]
        private GameObject shieldPiercingRoot;
        [SerializeField]
        private GameObject armorPiercingRoot;
        [SerializeField]
        private TextMeshProUGUI damageVsShieldsText;
        [SerializeField]
        private TextMeshProUGUI damageVsHealthText;
        [SerializeField]
        private TextMeshProUGUI shieldPiercingText;
        [SerializeField]
        private TextMeshProUGUI armorPiercingText;
        /// <summary>
        /// lossColour marks negative modifiers and gainColour marks positive ones, in the breakdown
        /// rows and the exploit cells.
        /// </summary>
        [SerializeField]
        private Color lossColour;
        [SerializeField]
        private Color gainColour;

        /// <summary>
        /// Working lists of vulnerability names already given a cell during the current update.
        /// They are cleared at the start of each pass so a name repeated in CriticalVulnerabilities
        /// yields only one cell.
        /// </summary>
        private List<string> visibleVulnerabilityNames = new List<string>();
        private List<string> visibleExploitNames = new List<string>();

        /// <summary>
        /// Pools that supply the per-vulnerability cells. Both are optional: the matching updater
        /// returns early when its pool is null.
        /// </summary>
        [Header("Vulnerabilities")]
        [SerializeField]
        private ObjectPool exploitsPool;
        [SerializeField]
        private ObjectPool vulnerabilitiesPool;

        /// <summary>
        /// Used without a null check in UpdateTransfers, so this pool must be assigned.
        /// </summary>
        [Header("Transfers")]
        [SerializeField]
        private ObjectPool transferPanelsPool;

        /// <summary>
        /// The heal and energy gain sections are always switched off by UpdateStatGains; only the
        /// energy damage sections can become visible.
        /// </summary>
        [Header("Stat Gains")]
        [SerializeField]
        private GameObject healHealthSection;
        [SerializeField]
        private TextMeshProUGUI healHealthText;
        [SerializeField]
        private GameObject healShieldSection;
        [SerializeField]
        private TextMeshProUGUI healShieldText;
        [SerializeField]
        private GameObject healArmorSection;
        [SerializeField]
        private TextMeshProUGUI healArmorText;
        [SerializeField]
        private GameObject energyGainSection;
        [SerializeField]
        private TextMeshProUGUI energyGainText;
        [SerializeField]
        private Image energyGainIcon;
        [SerializeField]
        private GameObject energyGainPercentSection;
        [SerializeField]
        private TextMeshProUGUI energyGainPercentText;
        [SerializeField]
        private Image energyGainPercentIcon;
        [SerializeField]
        private GameObject energyDamageSection;
        [SerializeField]
        private TextMeshProUGUI energyDamageText;
        [SerializeField]
        private Image energyDamageIcon;
        [SerializeField]
        private GameObject energyDamagePercentSection;
        [SerializeField]
        private TextMeshProUGUI energyDamagePercentText;
        [SerializeField]
        private Image energyDamagePercentIcon;

        /// <summary>
        /// timeDamageDetail, timeDamageDefenceDetail and freePowerDetail are always deactivated by
        /// UpdateSpecialDetails and must be assigned. forceInterruptDetail is optional.
        /// </summary>
        [Header("Other Special Details")]
        [SerializeField]
        private GameObject forceInterruptDetail;
        [SerializeField]
        private GameObject timeDamageDetail;
        [SerializeField]
        private TextMeshProUGUI timeDamageDetailText;
        [SerializeField]
        private GameObject timeDamageDefenceDetail;
        [SerializeField]
        private GameObject freePowerDetail;

        /// <summary>
        /// The pair swaps visibility to show whether the cell is highlighted; exactly one of the
        /// two is meant to be visible at a time.
        /// </summary>
        [Header("Active Panels")]
        [SerializeField]
        private AnimatingPanel inactivePanel;
        [SerializeField]
        private AnimatingPanel activePanel;

        /// <summary>
        /// Empties both vulnerability pools and starts the cell in the unhighlighted state before
        /// base setup runs.
        /// </summary>
        protected override void Init()
        {
            // Null-conditional calls, because either pool may be unassigned.
            exploitsPool?.Clear<ExploitDescriptionCell>();
            vulnerabilitiesPool?.Clear<VulnerabilityDescriptionCell>();


            // Passes 0f as the second argument, whereas EnablePanelHighlight omits it; the
            // starting state is applied directly instead of through the default call.
            activePanel.SetVisible(false, 0f);
            inactivePanel.SetVisible(true, 0f);

            base.Init();
        }

        /// <summary>
        /// Takes a power in a combat context. The unit's enemy flag decides IsEnemyConfiguration.
        /// Nothing is redrawn until UpdateView is called.
        /// </summary>
        public void SetPower(CombatUnitPower combatUnitPower)
        {
            if (!isInitialized)
                Init();

            CombatUnitPower = combatUnitPower;
            // A null combatUnitPower leaves Power null, which makes the later UpdateView leave
            // most sections untouched.
            Power = combatUnitPower?.Power;
            // The null check comes first so that a null argument gives false instead of reading
            // Unit.
            IsEnemyConfiguration = CombatUnitPower != null && CombatUnitPower.Unit.IsEnemyUnit;
        }

        /// <summary>
        /// Takes a power outside combat. It is always treated as a non-enemy configuration, so
        /// every section that passes its value checks can appear.
        /// </summary>
        public void SetPower(UnitPower power)
        {
            if (!isInitialized)
                Init();

            Power = power;
            CombatUnitPower = null;
            IsEnemyConfiguration = false;
        }

        /// <summary>
        /// Rebuilds the whole view from Power. Run it after SetPower, because every updater reads
        /// Power and IsEnemyConfiguration as they are at call time.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized)
                Init();

            // Reset before the updaters run; any of them may set it back to true. The flag
            // therefore reflects only this pass.
            IsShowingContent = false;

            // Damage text comes first. The later updaters do not depend on its output and only OR
            // into IsShowingContent, so the order affects nothing but the evaluation sequence.
            UpdateDamageText();
            UpdateDamageBreakdown();
            UpdateExploits();
            UpdateVulnerabilities();
            UpdateTransfers();
            UpdateStatGains();
            UpdateSpecialDetails();
        }

        /// <summary>
        /// Switches between the active and inactive panels, using SetVisible's default for the
        /// omitted second argument.
        /// </summary>
        public void EnablePanelHighlight(bool doEnable)
        {
            if (!isInitialized)
                Init();

            activePanel.SetVisible(doEnable);
            inactivePanel.SetVisible(!doEnable);
        }


        /// <summary>
        /// Fills the plain, armor and time damage sections with critical values, together with the
        /// optional per-attack subtexts, then shows the root only if at least one section is
        /// visible.
        /// </summary>
        private void UpdateDamageText()
        {
            if (Power == null)
                return;

            // Update damage 
            string damageSubtext = string.Empty;

            // Critical damage is shown only when both the bonus percent and the minimum damage
            // percent are positive. Otherwise the section and its subtext are hidden.
            if (Power.CriticalDamageBonusPercent > 0 && Power.DamageMin > 0f)
            {
                // Only one attack
                if (Power.DamageMin == Power.DamageMax)
                {
                    // Unit damage × DamageMin% × bonus%. For example, Unit.Damage 50, DamageMin
                    // 120 and CriticalDamageBonusPercent 50 give 50 × 1.2 × 0.5 = 30 per attack.
                    float damage = Power.Unit.Damage * Power.DamageMin * 0.01f * Power.CriticalDamageBonusPercent * 0.01f;

                    // > 1 attack
                    if (Power.NumAttacks > 1)
                    {
                        // Shows the total over all attacks, so 30 per attack with NumAttacks 3
                        // reads "90".
                        damageText.text = string.Format("{0:0}", damage * Power.NumAttacks);

                        // The per-attack figure, wrapped in a TMP colour tag: "(30x3)" for the
                        // example above, with 30 in the health colour.
                        damageSubtext = string.Format("(<#{0}>{1:0}</color>x{2})",
                          UIColours.HEALTH_COLOUR_HEX, damage, Power.NumAttacks);
                    }
                    else
                    {
                        // A single attack gets no subtext, so damageSubtext stays empty and the
                        // subtext section is hidden further down.
                        damageText.text = damage.ToString("0");
                    }
                }

                // Multiple damage amount
                else
                {
                    // The per-attack range before the critical bonus. Unit.Damage 40 with
                    // DamageMin 100 and DamageMax 150 gives 40 and 60.
                    float minAttackDamage = Power.Unit.Damage * Power.DamageMin * 0.01f;
                    float maxAttackDamage = Power.Unit.Damage * Power.DamageMax * 0.01f;

                    // The base damage needs to strip off the base damage to work properly
                    float baseDamageBonus = minAttackDamage * Power.CriticalDamageBonusPercent * 0.01f;
                    // Together with the line above, this keeps only the bonus portion of each end.
                    // A 50 percent bonus turns 40–60 into 20–30.
                    float maxAttackDamageBonus = maxAttackDamage * Power.CriticalDamageBonusPercent * 0.01f;

                    // > 1 attack
                    if (Power.NumAttacks > 1)
                    {
                        // Both ends are multiplied by NumAttacks, so 20–30 over 2 attacks reads
                        // "40-60".
                        damageText.text = string.Format("{0:0}-{1:0}",
                          baseDamageBonus * Power.NumAttacks, maxAttackDamageBonus * Power.NumAttacks);

                        // Unlike the single-value branch, this subtext has no colour tag. For the
                        // example it reads "(20-30 x2)".
                        damageSubtext = string.Format("({0:0}-{1:0} x{2})",
                          baseDamageBonus, maxAttackDamageBonus, Power.NumAttacks);
                    }
                    else
                    {
                        damageText.text = string.Format("{0:0}-{1:0}",
                          baseDamageBonus, maxAttackDamageBonus);
                    }
                }

                // The section is switched on for every path inside this branch, because each one
                // sets damageText.
                damageSection.SetActive(true);
                IsShowingContent = true;

                // The subtext is optional. An empty damageSubtext (single attack) hides its
                // section instead of leaving an empty row.
                if (damageSubtextSection != null && damageSubtextText != null)
                {
                    damageSubtextText.text = damageSubtext;
                    damageSubtextSection.SetActive(!string.IsNullOrEmpty(damageSubtext));
                }
            }
            else
            {
                // Hiding the subtext along with the section keeps an earlier subtext from staying
                // visible after the power changes.
                damageSection.SetActive(false);
                if (damageSubtextSection != null)
                    damageSubtextSection.SetActive(false);
            }

            // Armor damage subtext
            string armorDamageSubtext = string.Empty;

            // Armor damage uses flat critical values from the power, not the unit's damage stat.
            if (Power.CriticalArmorDamageMin > 0f)
            {
                // Equal min and max get total-plus-subtext treatment. With min = max = 5 and 3
                // attacks the text reads "15" and the subtext "(5x3)".
                if (Power.CriticalArmorDamageMin == Power.CriticalArmorDamageMax)
                {
                    // > 1 attack
                    if (Power.NumAttacks > 1)
                    {
                        armorDamageText.text = string.Format("{0:0}", Power.CriticalArmorDamageMin * Power.NumAttacks);

                        armorDamageSubtext = string.Format("(<#{0}>{1:0}</color>x{2})",
                                 UIColours.ARMOR_COLOUR_HEX, Power.CriticalArmorDamageMin, Power.NumAttacks);
                    }
                    else
                    {
                        armorDamageText.text = Power.CriticalArmorDamageMin.ToString("0");
                    }
                }
                else
                {
                    // A differing min and max is shown per attack as "min-max", without NumAttacks
                    // and without a subtext, so armorDamageSubtext stays empty and its section is
                    // hidden.
                    armorDamageText.text = Power.CriticalArmorDamageMin.ToString("0") + "-" + Power.CriticalArmorDamageMax.ToString("0");
                }

                armorDamageSection.SetActive(true);
                IsShowingContent = true;

                if (armorDamageSubtextSection != null && armorDamageSubtextText != null)
                {
                    armorDamageSubtextText.text = armorDamageSubtext;
                    armorDamageSubtextSection.SetActive(!string.IsNullOrEmpty(armorDamageSubtext));
                }
            }
            else
            {
                armorDamageSection.SetActive(false);
                if (armorDamageSubtextSection != null)
                    armorDamageSubtextSection.SetActive(false);
            }

            string timeDamageSubtext = string.Empty;

            // Time damage is formatted into a localized template fetched through Game.GetUIString,
            // receiving an integer count.
            if (Power.TimeDamage > 0f)
            {
                if (Power.NumAttacks > 1)
                {
                    // The cast truncates rather than rounds: TimeDamage 2.7 over 2 attacks is 5.4,
                    // which shows as 5.
                    timeDamageText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelTimeDamage"), (int)(Power.TimeDamage * Power.NumAttacks));

                    // The colour tag here is the literal passed as the first argument, not a
                    // UIColours constant.
                    timeDamageSubtext = string.Format("(<#{0}>{1:0}</color>x{2})",
                          "FFFFFF", Power.TimeDamage, Power.NumAttacks);
                }
                else
                {
                    timeDamageText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelTimeDamage"), (int)Power.TimeDamage);
                }

                timeDamageSection.SetActive(true);
                IsShowingContent = true;

                if (timeDamageSubtextSection != null && timeDamageSubtextText != null)
                {
                    timeDamageSubtextText.text = timeDamageSubtext;
                    timeDamageSubtextSection.SetActive(!string.IsNullOrEmpty(timeDamageSubtext));
                }
            }
            else
            {
                timeDamageSection.SetActive(false);
                if (timeDamageSubtextSection != null)
                    timeDamageSubtextSection.SetActive(false);
            }

            // Evaluated after all three branches, so the root tracks the final state of its
            // sections.
            damageSectionRoot.SetActive(damageSection.activeSelf || armorDamageSection.activeSelf || timeDamageSection.activeSelf);
        }

        /// <summary>
        /// Shows the critical modifiers against shields and health and the critical piercing
        /// values. The section is shown only for a non-enemy configuration with at least one
        /// non-zero modifier whose text is assigned.
        /// </summary>
        private void UpdateDamageBreakdown()
        {
            if (Power == null)
                return;

            // Set only inside branches with a non-zero modifier. A power with all modifiers at
            // zero keeps the whole breakdown hidden.
            bool hasInformation = false;

            if (damageVsShieldsText != null)
            {
                // The row root follows the modifier alone and does not depend on hasInformation.
                // The text is still filled for zero, with the neutral 100 in white.
                damageVsShieldsRoot.SetActive(Power.CriticalShieldDamageModPercent != 0f);

                if (Power.CriticalShieldDamageModPercent == 0f)
                {
                    damageVsShieldsText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"), 100);
                    damageVsShieldsText.color = Color.white;
                }
                else if (Power.CriticalShieldDamageModPercent < 0f)
                {
                    // A negative modifier shows its magnitude: −30 displays as 30 in the loss
                    // colour, not as 100 − 30.
                    damageVsShieldsText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"),
                                                             (-Power.CriticalShieldDamageModPercent).ToString("0"));
                    damageVsShieldsText.color = lossColour;
                    hasInformation = true;
                }
                else if (Power.CriticalShieldDamageModPercent > 0f)
                {
                    // A positive modifier is shown as a total percentage: +25 displays as 125 in
                    // the gain colour.
                    damageVsShieldsText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"),
                                                             (100f + Power.CriticalShieldDamageModPercent).ToString("0"));
                    damageVsShieldsText.color = gainColour;
                    hasInformation = true;
                }
            }

            if (damageVsHealthText != null)
            {
                damageVsHealthRoot.SetActive(Power.CriticalHealthDamageModPercent != 0f);

                if (Power.CriticalHealthDamageModPercent == 0f)
                {
                    damageVsHealthText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"), 100);
                    damageVsHealthText.color = Color.white;
                }
                else if (Power.CriticalHealthDamageModPercent < 0f)
                {
                    damageVsHealthText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"),
                                                            (-Power.CriticalHealthDamageModPercent).ToString("0"));
                    damageVsHealthText.color = lossColour;
                    hasInformation = true;
                }
                else if (Power.CriticalHealthDamageModPercent > 0f)
                {
                    damageVsHealthText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamageVsShields"),
                                                            (100f + Power.CriticalHealthDamageModPercent).ToString("0"));
                    damageVsHealthText.color = gainColour;
                    hasInformation = true;
                }
            }

            if (shieldPiercingText != null)
            {
                shieldPiercingRoot.SetActive(Power.CriticalShieldPiercingPercent != 0f);

                if (Power.CriticalShieldPiercingPercent == 0f)
                {
                    // Piercing rows show the raw percentage, not an offset from 100. Zero gives 0
                    // in white with the row hidden.
                    shieldPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), 0);
                    shieldPiercingText.color = Color.white;
                }
                else if (Power.CriticalShieldPiercingPercent < 0f)
                {
                    // ToString keeps the sign, so −15 displays as "-15" in the loss colour.
                    shieldPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), 
                                                            Power.CriticalShieldPiercingPercent.ToString("0"));
                    shieldPiercingText.color = lossColour;
                    hasInformation = true;
                }
                else if (Power.CriticalShieldPiercingPercent > 0f)
                {
                    shieldPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), 
                                                            Power.CriticalShieldPiercingPercent.ToString("0"));
                    shieldPiercingText.color = gainColour;
                    hasInformation = true;
                }
            }

            if (armorPiercingText != null)
            {
                armorPiercingRoot.SetActive(Power.CriticalArmorPiercingPercent != 0f);

                if (Power.CriticalArmorPiercingPercent == 0f)
                {
                    armorPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"), 0);
                    armorPiercingText.color = Color.white;
                }
                else if (Power.CriticalArmorPiercingPercent < 0f)
                {
                    armorPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"),
                                                           Power.CriticalArmorPiercingPercent.ToString("0"));
                    armorPiercingText.color = lossColour;
                    hasInformation = true;
                }
                else if (Power.CriticalArmorPiercingPercent > 0f)
                {
                    armorPiercingText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelDamagePierceVsShields"),
                                                           Power.CriticalArmorPiercingPercent.ToString("0"));
                    armorPiercingText.color = gainColour;
                    hasInformation = true;
                }
            }

            // hasInformation may be true for an enemy power, but the section stays hidden and
            // IsShowingContent is not set for it.
            damageBreakdownSection.SetActive(!IsEnemyConfiguration && hasInformation);
            if (!IsEnemyConfiguration && hasInformation)
            {
                IsShowingContent = true;
            }
        }

        /// <summary>
        /// Builds one exploit cell per critical vulnerability that passes the filter: not hidden,
        /// tagged as default, not already shown by name, and with a non-zero damage modifier.
        /// </summary>
        private void UpdateExploits()
        {
            if (Power == null || exploitsPool == null)
                return;

            // Clean up
            exploitsPool.Clear<ExploitDescriptionCell>();
            // Cleared along with the pool so that names from an earlier pass do not suppress cells
            // in this one.
            visibleExploitNames.Clear();

            // The pool has already been emptied, so an enemy configuration ends with no exploit
            // cells at all.
            if (IsEnemyConfiguration)
                return;

            // Update exploits
            if (Power.CriticalVulnerabilities != null && Power.CriticalVulnerabilities.Count > 0)
            {
                foreach (Vulnerability vulnerability in Power.CriticalVulnerabilities)
                {
                    // Only valid vulnerabilities
                    if (vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_HIDDEN) == true
                       || vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_DEFAULT) == false
                       || visibleExploitNames.Contains(vulnerability.Name) == true
                       || vulnerability.VulnerabilityData.modDamagePercent == 0f)
                        continue;

                    // Get exploit data
                    visibleExploitNames.Add(vulnerability.Name);
                    // Obtained only after the name is recorded, so a later vulnerability with the
                    // same Name is skipped even if this one's data differ.
                    ExploitDescriptionCell exploitDescriptionCell = exploitsPool.Obtain<ExploitDescriptionCell>();
                    // The second format argument is always an empty string. The first is the
                    // rounded modifier, so 15 becomes "15" and −10 becomes "-10".
                    string powerDescription = string.Format(Game.GetUIString("combatPowerDescriptionPanelExploit"), vulnerability.VulnerabilityData.modDamagePercent.ToString("0"), string.Empty);
                    // The sign of modDamagePercent picks the colour. Zero cannot reach here
                    // because of the filter above.
                    exploitDescriptionCell.Configure(vulnerability.Effect, powerDescription, vulnerability.VulnerabilityData.modDamagePercent > 0f ? gainColour : lossColour);

                    IsShowingContent = true;
                }
            }
        }

        /// <summary>
        /// Same structure as UpdateExploits, with a different filter: the damage tag is required
        /// instead of the default tag, and an empty icon skips the entry instead of a zero
        /// modifier.
        /// </summary>
        private void UpdateVulnerabilities()
        {
            if (Power == null || vulnerabilitiesPool == null)
                return;

            // Clean up
            vulnerabilitiesPool.Clear<VulnerabilityDescriptionCell>();
            // The name list is separate from the exploit list, so one vulnerability can appear
            // both as an exploit and as a vulnerability.
            visibleVulnerabilityNames.Clear();

            if (IsEnemyConfiguration)
                return;

            // Find vulnerabilities
            if (Power.CriticalVulnerabilities != null && Power.CriticalVulnerabilities.Count > 0)
            {
                // Iterates the same CriticalVulnerabilities collection as UpdateExploits, so both
                // sections come from a single source list.
                foreach (Vulnerability vulnerability in Power.CriticalVulnerabilities)
                {
                    // Only damage vulnerabilities
                    if (vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_HIDDEN) == true
                       || vulnerability.VulnerabilityData.uiTagsHash.Contains(UITags.VULNERABILITY_DAMAGE) == false
                       || visibleVulnerabilityNames.Contains(vulnerability.Name) == true
                       || string.IsNullOrEmpty(vulnerability.VulnerabilityData.icon))
                        continue;

                    // Add
                    visibleVulnerabilityNames.Add(vulnerability.Name);
                    // Each cell configures itself from the whole Vulnerability instead of from
                    // preformatted text.
                    VulnerabilityDescriptionCell newCell = vulnerabilitiesPool.Obtain<VulnerabilityDescriptionCell>();
                    newCell.Configure(vulnerability);

                    IsShowingContent = true;
                }
            }
        }

        /// <summary>
        /// Adds one transfer section for each non-zero critical transfer value, checking health,
        /// shield and armor in that order, each first as an absolute and then as a percent. Sign is
        /// not checked here, so negative values also produce sections.
        /// </summary>
        private void UpdateTransfers()
        {
            // Cleared before the Power null check, unlike the other updaters, so a null power
            // still empties the transfers.
            transferPanelsPool.Clear<CombatPowerDescriptionCellTransferSection>();

            if (Power == null)
                return;

            // Prep
            Power.PowerTarget powerTarget = Power.Target;
            Power.PowerHostility powerHostility = Power.Hostility;
            // Fetched once and shared by every section created below, since all of them describe
            // the same power target.
            Sprite targetSprite = UIAtlasController.GetCombatTargetSprite(Power);

            // Health absolute
            if (Power.CriticalTransferHealthAbsolute != 0f)
            {
                // Create
                CombatPowerDescriptionCellTransferSection newSection = transferPanelsPool.Obtain<CombatPowerDescriptionCellTransferSection>();
                // The third argument tells the section whether the value is a percent. It is false
                // for the absolute fields and true for the percent fields.
                newSection.Configure(CombatPowerDescriptionCellTransferSection.Context.Health,
                                   Power.CriticalTransferHealthAbsolute,
                                   false,
                                   powerTarget,
                                   powerHostility,
                                   targetSprite);
                // Each section is configured and refreshed as soon as it is obtained.
                // UpdateTransfers does not set IsShowingContent, so a cell with only transfers
                // still reports no content.
                newSection.UpdateView();
            }

            // Health percent
            if (Power.CriticalTransferHealthPercent != 0f)
            {
                // Create
                CombatPowerDescriptionCellTransferSection newSection = transferPanelsPool.Obtain<CombatPowerDescriptionCellTransferSection>();
                newSection.Configure(CombatPowerDescriptionCellTransferSection.Context.Health,
                                     Power.CriticalTransferHealthPercent,
                                     true,
                                     powerTarget,
                                     powerHostility,
                                     targetSprite);
                newSection.UpdateView();
            }

            // Shield absolute
            if (Power.CriticalTransferShieldAbsolute != 0f)
            {
                // Create
                CombatPowerDescriptionCellTransferSection newSection = transferPanelsPool.Obtain<CombatPowerDescriptionCellTransferSection>();
                newSection.Configure(CombatPowerDescriptionCellTransferSection.Context.Shields,
                                     Power.CriticalTransferShieldAbsolute,
                                     false,
                                     powerTarget,
                                     powerHostility,
                                     targetSprite);
                newSection.UpdateView();
            }

            // Shield percent
            if (Power.CriticalTransferShieldPercent != 0f)
            {
                // Create
                CombatPowerDescriptionCellTransferSection newSection = transferPanelsPool.Obtain<CombatPowerDescriptionCellTransferSection>();
                newSection.Configure(CombatPowerDescriptionCellTransferSection.Context.Shields,
                                     Power.CriticalTransferShieldPercent,
                                     true,
                                     powerTarget,
                                     powerHostility,
                                     targetSprite);
                newSection.UpdateView();
            }

            // Armor absolute
            if (Power.CriticalTransferArmorAbsolute != 0f)
            {
                // Create
                CombatPowerDescriptionCellTransferSection newSection = transferPanelsPool.Obtain<CombatPowerDescriptionCellTransferSection>();
                newSection.Configure(CombatPowerDescriptionCellTransferSection.Context.Armor,
                                     Power.CriticalTransferArmorAbsolute,
                                     false,
                                     powerTarget,
                                     powerHostility,
                                     targetSprite);
                newSection.UpdateView();
            }

            // Armor percent
            if (Power.CriticalTransferArmorPercent != 0f)
            {
                // Create
                CombatPowerDescriptionCellTransferSection newSection = transferPanelsPool.Obtain<CombatPowerDescriptionCellTransferSection>();
                newSection.Configure(CombatPowerDescriptionCellTransferSection.Context.Armor,
                                     Power.CriticalTransferArmorPercent,
                                     true,
                                     powerTarget,
                                     powerHostility,
                                     targetSprite);
                newSection.UpdateView();
            }
        }

        /// <summary>
        /// Always hides the heal and energy gain sections. It then shows energy damage only for
        /// non-enemy configurations with a value of −1 or below, tinted and iconed from the power's
        /// energy target type.
        /// </summary>
        private void UpdateStatGains()
        {
            if (Power == null)
                return;

            // Heals
            if (healHealthSection != null)
                healHealthSection.SetActive(false);

            if (healShieldSection != null)
                healShieldSection.SetActive(false);

            if (healArmorSection != null)
                healArmorSection.SetActive(false);

            // With no energy target type the icons get a null sprite. This only matters when an
            // energy damage section is visible.
            Sprite energySprite = Power.EnergyTargetType != null ? GameController.UIAtlasController.GetEnergySprite(Power.EnergyTargetType.icon) : null;

            // Stays white when there is no energy target type or when its colour string does not
            // parse as an HTML colour.
            Color energyColour = Color.white;
            if (Power.EnergyTargetType != null)
                if (!ColorUtility.TryParseHtmlString(Power.EnergyTargetType.colour, out energyColour)) energyColour = Color.white;

            // Gains
            if (energyGainSection != null)
                energyGainSection.SetActive(false);

            if (energyGainPercentSection != null)
                energyGainPercentSection.SetActive(false);

            // Damage
            if (energyDamageSection != null)
            {
                // Shown only for values of −1 or lower. A value of −0.5 stays hidden, although the
                // text below is still written.
                energyDamageSection.SetActive(Power.EnergyDamageAbsolute <= -1f && !IsEnemyConfiguration);
                // The format keeps the minus sign, so −12 is shown as "-12".
                energyDamageText.text = string.Format("{0:0}", Power.EnergyDamageAbsolute);
                energyDamageIcon.sprite = energySprite;
                energyDamageText.color = energyColour;
                energyDamageIcon.color = energyColour;

                if (energyDamageSection.activeSelf == true)
                    IsShowingContent = true;
            }

            if (energyDamagePercentSection != null)
            {
                // Same threshold for the percent form. −20 is shown as "-20%".
                energyDamagePercentSection.SetActive(Power.EnergyDamagePercent <= -1f && !IsEnemyConfiguration);
                energyDamagePercentText.text = string.Format("{0:0}%", Power.EnergyDamagePercent);
                energyDamagePercentIcon.sprite = energySprite;
                energyDamagePercentText.color = energyColour;
                energyDamagePercentIcon.color = energyColour;

                if (energyDamagePercentSection.activeSelf == true)
                    IsShowingContent = true;
            }
        }

        /// <summary>
        /// Sets the force interrupt badge from the power data for non-enemy configurations and
        /// always hides the three remaining detail objects.
        /// </summary>
        private void UpdateSpecialDetails()
        {
            if (Power == null)
                return;

            if (forceInterruptDetail != null)
            {
                // Read through the power's Power.PowerData chain, so that data must be present
                // whenever Power is non-null.
                forceInterruptDetail.SetActive(Power.Power.PowerData.forceInterrupt && !IsEnemyConfiguration);

                if (forceInterruptDetail.activeSelf == true)
                    IsShowingContent = true;
            }

            // Some combat-specific bonuses can't really be shown at this time and have been omitted
            timeDamageDetail.SetActive(false);
            // These detail objects never become visible here, so none of them ever sets
            // IsShowingContent.
            timeDamageDefenceDetail.SetActive(false);
            freePowerDetail.SetActive(false);
        }
    }
}
