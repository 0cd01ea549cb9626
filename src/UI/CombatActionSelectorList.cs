/*
 * List form of the combat action menu. On each Configure it hides every pooled cell and builds one
 * cell per non-combo power in radialIndex order. Each cell gets the available combo powers whose
 * primary or secondary power matches that action. The menu also shows the unit's portrait and
 * name. Cells are recycled: an inactive cell is reused before a new one is cloned from the
 * template. Joystick labels are shown only for schemes other than keyboard and mouse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static Peltetix.SRRW.UI.ControllerSupport;

using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Engine.Combat;
using Cinemachine;

namespace Peltetix.SRRW.UI
{
	public class CombatActionSelectorList : CombatActionSelector
	{
		public SRRWGame CurrentGame => Game;

		[SerializeField] private CombatActionSelectorListCell actionCellTemplate;
		[SerializeField] private UnitPortrait unitPortrait;
		[SerializeField] private TextMeshProUGUI unitNameText;
		[Header("Joystick UI")]
		[SerializeField] GameObject joystickLabelsRoot;
		[SerializeField] Image cycleLeftJoystickImage;
		[SerializeField] Image cycleRightJoystickImage;

		private List<CombatActionSelectorListCell> actionCells;

		/// <summary>
		/// This runs once from the base class before the first Configure. The template cell is
		/// configured and hidden, so it stays in the scene only as a clone source.
		/// </summary>
		protected override void OnInit()
		{
			// hide template
			actionCellTemplate.Configure(this);
			actionCellTemplate.UpdateView(null);

			// create cells
			actionCells = new List<CombatActionSelectorListCell>();

			OnUpdateInputScheme(CombatController.InputListener.CurrentInputScheme);
		}

		protected override void OnConfigure(CombatUnit unit)
		{
			if (unit == null)
			{
				return;
			}

			// Cells are hidden first so that a unit with fewer actions than the last one leaves no
			// stale cells. ConfigureCells then reactivates the cells it needs from the pool.
			DisableAllCells();
			ConfigureCells();
			UpdateUnitDetails();
		}

		protected override void OnUpdateInputScheme(GameInputScheme inputScheme)
		{
			joystickLabelsRoot.SetActive(inputScheme != GameInputScheme.KeyboardMouse);
			cycleLeftJoystickImage.sprite = CombatController.InputListener.GetPlatformSpriteForInputAction("UICyclePrevious");
			cycleRightJoystickImage.sprite = CombatController.InputListener.GetPlatformSpriteForInputAction("UICycleNext");
		}

		private void UpdateUnitDetails()
		{
			if (unit == null || unitPortrait == null || unitNameText == null)
			{
				// not configured yet
				return;
			}

			unitPortrait.SetPortrait(unit.Unit);

			unitNameText.text = unit.Unit.FullName;
		}

		private void DisableAllCells()
		{
			for (int i = 0, cnt = actionCells.Count; i < cnt; i++)
			{
				// reset cell
				actionCells[i].UpdateView(null);
			}
		}

		private void ConfigureCells()
		{
			// separate actions and combos
			List<CombatUnitPower> actions = new List<CombatUnitPower>();
			List<CombatUnitPower> combos = new List<CombatUnitPower>();
			for (int i = 0, cnt = unit.Powers.Count; i < cnt; i++)
			{
				// Combo powers that are not currently available are dropped here, so they never
				// appear under any action.
				if (!unit.Powers[i].Power.IsComboPower)
                {
					actions.Add(unit.Powers[i]);
				}
				else if (unit.Powers[i].Power.IsComboAvailable())
                {
					combos.Add(unit.Powers[i]);
                }
			}

			// sort actions to guarantee order
			actions.Sort((x, y) => { return x.Power.Power.PowerData.radialIndex < y.Power.Power.PowerData.radialIndex ? -1 : 1; });

			// configure cells for actions
			for (int i = 0, cnt = actions.Count; i < cnt; i++)
			{
				CombatActionSelectorListCell cell = GetPooledActionCell();
				
				List<CombatUnitPower> actionCombos = new List<CombatUnitPower>();
				for (int j = 0, jcnt = combos.Count; j < jcnt; j++)
				{
					ComboData comboData = combos[j].Power.Combo.ComboData;
					// A combo is matched by this unit's side of it. The primary power is used if
					// this unit is the primary combo unit, and the secondary power otherwise.
					if ((combos[j].Power.IsPrimaryComboUnit() ? comboData.primaryPower : comboData.secondaryPower) == actions[i].Power.Power.ID)
					{
						actionCombos.Add(combos[j]);
					}
				}

				cell.UpdateView(actions[i], actionCombos);
			}
		}

		/// <summary>
		/// DisableAllCells has just deactivated every cell, so cells are reused in list order. New
		/// clones are parented beside the template and added to the pool.
		/// </summary>
		private CombatActionSelectorListCell GetPooledActionCell()
        {
			for (int i = 0, cnt = actionCells.Count; i < cnt; i++)
            {
				if (!actionCells[i].gameObject.activeSelf)
                {
					// return first inactive cell
					return actionCells[i];
                }
            }

			// none available, create new
			CombatActionSelectorListCell cell = Instantiate(actionCellTemplate, actionCellTemplate.transform.parent);
			cell.Configure(this);
			actionCells.Add(cell);

			return cell;
		}
	}
}
