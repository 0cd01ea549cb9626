/*
 * Summarises a set of rewards in three sections: resources, units and equipment. Each section
 * keeps a list whose first entry is its template cell. UpdateView hides every cell, then fills
 * each section, cloning extra cells only when a list is longer than any shown before. Cells are
 * never destroyed, only hidden when unused.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class RewardsPanelController : AnimatingPanel
	{
		#region Public Properties

		public NavigableButtonGroup ButtonGroup
		{
			get
			{
				return buttonGroup;
			}
		}

		#endregion

		#region AnimatingPanel Methods

		protected override void Init()
		{
			// Each list starts with its template, reset to hidden, as entry 0, so a single reward
			// needs no clone.
			unitRewardCells = new List<UnitRewardCell>();
			resourcesRewardCells = new List<ResourcesRewardCell>();
			equipmentRewardCells = new List<EquipmentRewardCell>();

			// Add template to the list and reset the view
			unitRewardCellTemplate.UpdateView(null);
			resourcesRewardCellTemplate.UpdateView(null);
			equipmentRewardCellTemplate.UpdateView(null);
			unitRewardCells.Add(unitRewardCellTemplate);
			resourcesRewardCells.Add(resourcesRewardCellTemplate);
			equipmentRewardCells.Add(equipmentRewardCellTemplate);

			// Forwards the close button's selection state to OnCloseButtonSelected.
			closeButton.OnSelected += (button, isSelected) => OnCloseButtonSelected(isSelected);

			base.Init();
		}

		#endregion

		#region RewardsPanelController Methods

		public void UpdateView(ResourceCollection resourceCollection, List<UnitData> unitData = null, List<EquipmentData> equipmentData = null)
		{
			if (!isInitialized)
			{
				Init();
			}

			this.resourceCollection = resourceCollection;
			this.unitData = unitData;
			this.equipmentData = equipmentData;

			// When all three inputs are null, the panel hides over 0.5 seconds and returns. The
			// stored fields have already been replaced.
			if (resourceCollection == null && unitData == null && equipmentData == null)
			{
				SetVisible(false, 0.5f);

				return;
			}

			SetVisible(true, 0.5f);

			// Must run before the fills. Otherwise cells left from a longer earlier list would
			// stay visible.
			DisableAllCells();

			UpdateResourceRewards();
			UpdateUnitRewards();
			UpdateEquipmentRewards();
		}

		#endregion

		#region CellController Methods

		protected override void OnShowBegin()
		{
			AudioController.Play(openAudio, 1, false, AudioController.MixerGroup.UIDucking);
		}

		#endregion

		#region Private Methods

		private void DisableAllCells()
		{
			for (int i = 0, cnt = unitRewardCells.Count; i < cnt; i++)
			{
				unitRewardCells[i].UpdateView(null);
			}

			for (int i = 0, cnt = resourcesRewardCells.Count; i < cnt; i++)
			{
				resourcesRewardCells[i].UpdateView(null);
			}

			for (int i = 0, cnt = equipmentRewardCells.Count; i < cnt; i++)
			{
				equipmentRewardCells[i].UpdateView(null);
			}
		}

		private void UpdateResourceRewards()
		{
			if (resourceCollection == null)
			{
				return;
			}

			// Only one resource cell is ever used, because ResourcesRewardCell lays out every
			// resource type inside itself.
			resourcesRewardCells[0].UpdateView(resourceCollection);
		}

		private void UpdateUnitRewards()
		{
			if (unitData == null)
			{
				return;
			}

			// Zero or negative means enough cells already exist. For example, 3 units with 1 cell
			// clones 2; a later call with 2 units clones none, and the third cell stays hidden
			// from DisableAllCells.
			int newCellCount = unitData.Count - unitRewardCells.Count;

			for (int i = 0; i < newCellCount; i++)
			{
				UnitRewardCell rewardCell = Instantiate(unitRewardCellTemplate, unitRewardCellTemplate.transform.parent);
				// New clones are reset to hidden. The fill loop below shows them.
				rewardCell.UpdateView(null);
				unitRewardCells.Add(rewardCell);
			}

			for (int i = 0, cnt = unitData.Count; i < cnt; i++)
			{
				unitRewardCells[i].UpdateView(unitData[i]);
			}
		}

		private void UpdateEquipmentRewards()
		{
			if (equipmentData == null)
			{
				return;
			}

			int newCellCount = equipmentData.Count - equipmentRewardCells.Count;

			for (int i = 0; i < newCellCount; i++)
			{
				EquipmentRewardCell rewardCell = Instantiate(equipmentRewardCellTemplate, equipmentRewardCellTemplate.transform.parent);
				rewardCell.UpdateView(null);
				equipmentRewardCells.Add(rewardCell);
			}

			for (int i = 0, cnt = equipmentData.Count; i < cnt; i++)
			{
				// Builds a fresh Equipment from each data entry's id on every update, just for
				// display.
				Equipment equipment = Game.GenerateEquipment(equipmentData[i].id);
				equipmentRewardCells[i].UpdateView(equipment);
			}
		}

		#endregion

		/// <summary>
		/// Event that is raised when the panel's close button is selected.
		/// </summary>
		public event Action<bool> OnCloseButtonSelected = (a) => { };

		[Header("Rewards Panel")]
		[SerializeField]
		private UnitRewardCell unitRewardCellTemplate = null;
		[SerializeField]
		private ResourcesRewardCell resourcesRewardCellTemplate = null;
		[SerializeField]
		private EquipmentRewardCell equipmentRewardCellTemplate = null;
		[SerializeField]
		private NavigableButtonGroup buttonGroup = null;
		[SerializeField]
		private NavigableButton closeButton;

		[Header("Audio")]
		[SerializeField]
		private AudioClip openAudio;

		/// <summary>
		/// These lists only grow. Their counts tell the update methods how many clones already
		/// exist.
		/// </summary>
		private List<UnitRewardCell> unitRewardCells;
		private List<ResourcesRewardCell> resourcesRewardCells;
		private List<EquipmentRewardCell> equipmentRewardCells;
		private ResourceCollection resourceCollection;
		private List<UnitData> unitData;
		private List<EquipmentData> equipmentData;
	}
}
