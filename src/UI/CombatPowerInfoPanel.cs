/*
 * Tooltip panel describing a power in three modes. UpdateForBasicView shows only the name,
 * description and category of a plain Power. UpdateView(UnitPower) fills the unit section instead
 * (execution speed, targeting, damage, activated powers, cooldown and extra detail lines) while
 * hiding the name and description rows. UpdateView(CombatUnitPower) does the same, also moves the
 * panel to a fixed screen position and lets the unit's owner decide whether the activated-powers
 * list shows. Null input hides the panel. Init records root's starting position as the Default
 * position, and every public entry runs it lazily so this happens before root is first moved.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
    public class CombatPowerInfoPanel : AnimatingPanel
	{
		/// <summary>
		/// The transform that every positioning method moves.
		/// </summary>
		[SerializeField] private RectTransform root;

		[Header("Basic Power Info")]
		[SerializeField] private GameObject basicPowerInfoRoot;
		[SerializeField] private GameObject nameRoot;
		[SerializeField] private TextMeshProUGUI nameText;
		[SerializeField] private GameObject descriptionRoot;
		[SerializeField] private TextMeshProUGUI descriptionText;
		[SerializeField] private TextMeshProUGUI categoryText;
		[SerializeField] private Image iconImage;

		[Header("Unit Power Info")]
		[SerializeField] private GameObject unitPowerInfoRoot;
		[SerializeField] private TextMeshProUGUI executionText;
		[SerializeField] private Image executionTimeIcon;
		[SerializeField] private TextMeshProUGUI targetText;
		[SerializeField] private GameObject damageSection;
		[SerializeField] private TextMeshProUGUI damageText;
		[SerializeField] private GameObject armorDamageSection;
		[SerializeField] private TextMeshProUGUI armorDamageText;
		[SerializeField] private GameObject interruptDamageSection;
		[SerializeField] private TextMeshProUGUI interruptDamageText;
		[SerializeField] private GameObject powerActivationContainer;
		[SerializeField] private GameObject powerActivationPrefab;
		[SerializeField] private GameObject cooldownSection;
		[SerializeField] private TextMeshProUGUI cooldownText;
		[SerializeField] private TextMeshProUGUI extraDetailCellTemplate;

		[Header("Fixed Screen Positions")]
		[SerializeField] private RectTransform combatPosition;

		[Header("Relative Positions")]
		[SerializeField] private RectTransform effectPanelPosition;
		[SerializeField] private RectTransform effectPanelPositionOppositeSide;

		/// <summary>
		/// Anchor transforms exposed for other code; this class does not read them itself.
		/// </summary>
		public RectTransform EffectPanelPosition { get { return effectPanelPosition; } }
		public RectTransform EffectPanelPositionOppositeSide { get { return effectPanelPositionOppositeSide; } }

		public enum FixedScreenPositions { Default, CombatPosition }
		/// <summary>
		/// Root's world position captured in Init and restored when FixedScreenPositions.Default is
		/// requested.
		/// </summary>
		private Vector3 defaultPosition;

		private List<TextMeshProUGUI> extraDetailCells = new List<TextMeshProUGUI>();

		protected override void Init()
		{
			// Must be read before any positioning call moves root, or Default would restore a
			// moved spot.
			defaultPosition = root.position;

			extraDetailCellTemplate.gameObject.SetActive(false);

			base.Init();
		}
		
		public void UpdateView(CombatUnitPower combatUnitPower, FixedScreenPositions position = FixedScreenPositions.CombatPosition)
		{
			if (!isInitialized)
            {
				Init();
            }

			if (combatUnitPower == null)
            {
				SetVisible(false);
				return;
            }

			// The order matters: UpdateUnitPowerDetails sets the activation container's visibility
			// from the activated-power count, and UpdateCombatPowerDetails then overrides it based
			// on whether the unit is a player unit.
			SetVisible(true);
			UpdatePosition(position);
			UpdateUnitPowerDetails(combatUnitPower.Power);
			UpdateCombatPowerDetails(combatUnitPower);
		}

		/// <summary>
		/// Does not reposition, so root stays wherever it was last placed.
		/// </summary>
		public void UpdateView(UnitPower power)
        {
			if (!isInitialized)
			{
				Init();
			}

			if (power == null)
			{
				SetVisible(false);
				return;
			}

			SetVisible(true);
			UpdateUnitPowerDetails(power);
		}

		public void UpdateForBasicView(Power power)
        {
			if (!isInitialized)
			{
				Init();
			}

			if (power == null)
			{
				SetVisible(false);
				return;
			}

			SetVisible(true);
			UpdatePowerDetails(power);
		}

		/// <summary>
		/// Initialises first so defaultPosition is captured before root is moved by MatchPosition.
		/// </summary>
		public void UpdatePosition(RectTransform target)
        {
			if (!isInitialized)
			{
				Init();
			}

			root.MatchPosition(target);
		}

		private void UpdatePosition(FixedScreenPositions position)
        {
			if (position == FixedScreenPositions.CombatPosition)
            {
				root.position = combatPosition.position;
            }
			else
            {
				root.position = defaultPosition;
			}
        }

		/// <summary>
		/// Basic view: shows the name and description rows and hides the whole unit section.
		/// </summary>
		private void UpdatePowerDetails(Power power)
        {
			if (power == null)
            {
				return;
            }

			nameRoot.SetActive(true);
			nameText.text = power.Name;

			descriptionRoot.SetActive(true);
			descriptionText.text = power.Description;

			categoryText.text = power.CategoryName;
			iconImage.sprite = GameController.UIAtlasController.GetPowerCategorySprite(power.Category.sprite);

			unitPowerInfoRoot.SetActive(false);
		}

		/// <summary>
		/// In the unit view the name and description texts are still filled in, but their rows are
		/// hidden.
		/// </summary>
		private void UpdateUnitPowerDetails(UnitPower power)
        {
			if (power != null)
            {
				unitPowerInfoRoot.SetActive(true);

				nameRoot.SetActive(false);
				nameText.text = power.Power.Name;

				descriptionRoot.SetActive(false);
				descriptionText.text = power.Power.Description;

				categoryText.text = power.Power.CategoryName;
				iconImage.sprite = GameController.UIAtlasController.GetPowerCategorySprite(power.Power.Category.sprite);

				// Maps execution time to a label: 0 is instant, 1 very fast, up to 10 fast, up to
				// 20 normal, up to 28 slow, and above that very slow. For example, 15 gives
				// "normal".
				if (power.ExecutionTime == 0)
				{
					executionText.text = Game.GetUIString("powerExecutionInstant");
				}
				else if (power.ExecutionTime == 1)
				{
					executionText.text = Game.GetUIString("powerExecutionVeryFast");
				}
				else if (power.ExecutionTime <= 10)
				{
					executionText.text = Game.GetUIString("powerExecutionFast");
				}
				else if (power.ExecutionTime <= 20)
				{
					executionText.text = Game.GetUIString("powerExecutionNormal");
				}
				else if (power.ExecutionTime <= 28)
				{
					executionText.text = Game.GetUIString("powerExecutionSlow");
				}
				else
				{
					executionText.text = Game.GetUIString("powerExecutionVerySlow");
				}

				executionTimeIcon.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite(power.ExecutionTime);

				// Only the listed Target and Hostility cases write text, so any other value leaves
				// the previous power's text in place.
				switch (power.Target)
				{
					case Power.PowerTarget.Single:
					case Power.PowerTarget.Other:
					{
						switch (power.Hostility)
						{
							case Power.PowerHostility.Ally:
							{
								targetText.text = Game.GetUIString("powerTargetSingleAlly");
							}
							break;

							case Power.PowerHostility.Enemy:
							{
								targetText.text = Game.GetUIString("powerTargetSingleEnemy");
							}
							break;

							case Power.PowerHostility.Any:
							{
								targetText.text = Game.GetUIString("powerTargetSingleAny");
							}
							break;
						}

						if (power.Target == Power.PowerTarget.Other)
                        {
							targetText.text += " (" + Game.GetUIString("powerTargetNotSelf") + ")";
						}

						// The close-only note applies only to powers that can hit enemies. For
						// example, Other plus Enemy plus Close gives the single-enemy text
						// followed by the not-self and close-only notes.
						if (power.Hostility == Power.PowerHostility.Enemy || power.Hostility == Power.PowerHostility.Any)
                        {
							if (power.Range == Power.PowerRange.Close)
                            {
								targetText.text += " (" + Game.GetUIString("powerTargetCloseOnly") + ")";
							}
                        }
					}
					break;

					case Power.PowerTarget.Self:
					{
						targetText.text = Game.GetUIString("powerTargetSelf");
					}
					break;

					case Power.PowerTarget.AOE:
					case Power.PowerTarget.OtherAOE:
					{
						switch (power.Hostility)
						{
							case Power.PowerHostility.Ally:
							{
								targetText.text = Game.GetUIString("powerTargetAOEAlly");
							}
							break;

							case Power.PowerHostility.Enemy:
							{
								targetText.text = Game.GetUIString("powerTargetAOEEnemy");
							}
							break;

							case Power.PowerHostility.Any:
							{
								targetText.text = Game.GetUIString("powerTargetAOEAny");
							}
							break;
						}

						if (power.Target == Power.PowerTarget.OtherAOE)
						{
							targetText.text += " (" + Game.GetUIString("powerTargetNotSelf") + ")";
						}
					}
					break;

					case Power.PowerTarget.Random:
					case Power.PowerTarget.OtherRandom:
					{
						switch (power.Hostility)
						{
							case Power.PowerHostility.Ally:
							{
								targetText.text = Game.GetUIString("powerTargetRandomAlly");
							}
							break;

							case Power.PowerHostility.Enemy:
							{
								targetText.text = Game.GetUIString("powerTargetRandomEnemy");
							}
							break;

							case Power.PowerHostility.Any:
							{
								targetText.text = Game.GetUIString("powerTargetRandomAny");
							}
							break;
						}

						if (power.Target == Power.PowerTarget.OtherRandom)
						{
							targetText.text += " (" + Game.GetUIString("powerTargetNotSelf") + ")";
						}
					}
					break;
				}

				// DamageMin and DamageMax are percentages of the unit's Damage, rounded by
				// ToString("0"). For example, Damage 40 with a flat 150% gives "60"; with 3
				// attacks it gives "180" plus a smaller line "(60x3)". A 100–150% range on 2
				// attacks gives "80-120" with "(40-60 x2)".
				if (power.DamageMax > 0)
				{
					if (power.DamageMin == power.DamageMax)
                    {
						float damage = power.Unit.Damage * power.DamageMin * 0.01f;
						if (power.NumAttacks > 1)
						{
							damageText.text = (damage * power.NumAttacks).ToString("0") + "\n<size=70%><color=#AFF6B2AA>(" + damage.ToString("0") + "x" + power.NumAttacks + ")</color></size>";
						}
						else
                        {
							damageText.text = damage.ToString("0");
						}
					}
					else
                    {
						float minDamage = power.Unit.Damage * power.DamageMin * 0.01f;
						float maxDamage = power.Unit.Damage * power.DamageMax * 0.01f;
						if (power.NumAttacks > 1)
                        {
							damageText.text = (minDamage * power.NumAttacks).ToString("0") + "-" + (maxDamage * power.NumAttacks).ToString("0") + "\n" + "<size=70%><color=#AFF6B2AA>(" + minDamage.ToString("0") + "-" + maxDamage.ToString("0") + " x" + power.NumAttacks + ")</color></size>";
                        }
						else
                        {
							damageText.text = minDamage.ToString("0") + "-" + maxDamage.ToString("0");
						}
					}

					damageSection.SetActive(true);
				}
				else
				{
					damageSection.SetActive(false);
				}

				// Armor damage is shown raw without unit scaling. The section depends on the
				// minimum being positive, not the maximum.
				if (power.ArmorDamageMin > 0)
                {
					if (power.ArmorDamageMin == power.ArmorDamageMax)
                    {
						armorDamageText.text = power.ArmorDamageMin.ToString();
					}
					else
                    {
						armorDamageText.text = power.ArmorDamageMin.ToString() + "-" + power.ArmorDamageMax.ToString();
					}


					armorDamageSection.SetActive(true);
				}
				else
				{
					armorDamageSection.SetActive(false);
				}

				if (power.InterruptDamageMin > 0)
                {
					if (power.InterruptDamageMin == power.InterruptDamageMax)
                    {
						interruptDamageText.text = power.InterruptDamageMin.ToString();
					}
					else
                    {
						interruptDamageText.text = power.InterruptDamageMin.ToString() + "-" + power.InterruptDamageMax.ToString();
					}
					
					interruptDamageSection.SetActive(true);
				}
				else
				{
					interruptDamageSection.SetActive(false);
				}

				// The list is rebuilt on every update: old children are destroyed, then one cell
				// is added and configured for each activated power.
				Tools.DestroyChildren(powerActivationContainer);
				powerActivationContainer.SetActive(power.ActivatesPowersOnUse.Count > 0);
				for (int i = 0, imax = power.ActivatesPowersOnUse.Count; i < imax; i++)
                {
					Power p = power.ActivatesPowersOnUse[i];
					Tools.AddChild<CombatPowerInfoPowerActivationCell>(powerActivationContainer, powerActivationPrefab, p.ID, true).Configure(p);
				}

				if (power.CooldownTime > 0)
                {
					// The sum is divided by 60 and floored, and exact multiples of 60 are first
					// reduced by one. For example, 150 gives 2, 120 becomes 119 and gives 1, and
					// 60 gives 0.
					int cooldownSeconds = power.ExecutionTime + power.CooldownTime;
					if (cooldownSeconds % 60 == 0)
                    {
						cooldownSeconds--;
                    }

					cooldownSeconds = Mathf.FloorToInt(cooldownSeconds / 60f);

					cooldownText.text = Tools.GetPooledStringFromInt(cooldownSeconds);
					cooldownSection.SetActive(true);
                }
				else
                {
					cooldownSection.SetActive(false);
                }

				// All pooled detail lines are hidden, then each stat that applies takes the next
				// free line in the order below. Values under 1 are skipped and the rest are
				// truncated by (int).
				DisableAllExtraDetailCells();

				if (power.ShieldDamageModPercent > 0)
                {
					GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerShieldModPercent"), power.ShieldDamageModPercent);
                }

				// The absolute figure is shown only when there is no percentage.
				if (power.ArmorPiercingPercent > 0)
                {
					GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerArmorPiercingPercentAmount"), ((int)power.ArmorPiercingPercent).ToString());
				}
				else if (power.ArmorPiercingAbsolute > 0)
                {
					GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerArmorPiercingAbsoluteAmount"), ((int)power.ArmorPiercingAbsolute).ToString());
				}

				float timeDam = power.TimeDamage;
				if (timeDam >= 1)
                {
					GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerDelayAmount"), ((int)timeDam).ToString());
				}

				float timeBoost = power.TimeBoost;
				if (timeBoost >= 1)
				{
					GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerHastenAmount"), ((int)timeBoost).ToString());
				}

				// Adds one line for each elemental type that deals at least 1 damage.
				for (int i = 0, imax = power.ElementalTypes.Count; i < imax; i++)
                {
					ElementalType type = power.ElementalTypes[i];
					float elementalDamage = power.GetElementalDamage(type);
					if (elementalDamage >= 1)
                    {
						GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerElementalDamageAmount"), ((int)elementalDamage).ToString(), type.Name);
					}
				}

				float armorGain = power.ArmorGain;
				if (armorGain >= 1)
				{
					GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerArmorGainAmount"), ((int)armorGain).ToString());
				}

				float shieldGain = power.ShieldGain;
				if (shieldGain >= 1)
				{
					GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerShieldRestoreAmount"), ((int)shieldGain).ToString());
				}

				float healGain = power.Heal;
				if (healGain >= 1)
				{
					GetExtraDetailCell().text = string.Format(Game.GetUIString("powerPanelPowerHealAmount"), ((int)healGain).ToString());
				}
			}
        }

		/// <summary>
		/// Only changes the activation list's visibility, overriding the count-based value set just
		/// before.
		/// </summary>
		private void UpdateCombatPowerDetails(CombatUnitPower combatUnitPower)
        {
			if (combatUnitPower != null)
            {
				// The activation list shows only for player units.
				powerActivationContainer.SetActive(combatUnitPower.Unit.IsPlayerUnit);
			}
        }

		private void DisableAllExtraDetailCells()
        {
			for (int i = 0, imax = extraDetailCells.Count; i < imax; i++)
            {
				extraDetailCells[i].gameObject.SetActive(false);
			}
        }

		/// <summary>
		/// A line counts as free when IsActive() is false, meaning it is inactive or disabled. New
		/// lines are cloned under the template's parent so they sit beside it.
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

			TextMeshProUGUI newCell = Instantiate(extraDetailCellTemplate, extraDetailCellTemplate.transform.parent);
			extraDetailCells.Add(newCell);
			newCell.gameObject.SetActive(true);

			return newCell;
		}
    }
}
