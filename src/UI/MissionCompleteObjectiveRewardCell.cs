/*
 * Fills one objective row of the mission-complete screen with a success or fail icon, the
 * objective text and pooled cells for resource, unit and equipment rewards. UpdateView stores its
 * inputs in fields, clears every pooled cell and then runs the update steps in turn, each reading
 * the stored fields. The three serialized cells act as templates that are cleared and cloned under
 * their own parent. The unit and equipment pools grow to the longest list seen and never shrink,
 * so extra cells stay cleared.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class MissionCompleteObjectiveRewardCell : FadeAndScalePanel
    {
        [Header("Objective Reward")]

        [SerializeField]
        private GameObject successIcon = null;

        [SerializeField]
        private GameObject failIcon = null;

        [SerializeField]
        private TextMeshProUGUI objectiveName = null;

        [SerializeField]
        private TextMeshEffector successTextEffector = null;

        [SerializeField]
        private ResourcesRewardCell resourceRewardCellTemplate = null;

        [SerializeField]
        private EquipmentRewardCell equipmentRewardCellTemplate = null;

        [SerializeField]
        private UnitRewardCell unitRewardCellTemplate = null;

        /// <summary>
        /// These are the inputs from the last UpdateView call, kept in fields so the private update
        /// steps can read them without parameters.
        /// </summary>
        private ResourceCollection resourceCollection;

        private List<UnitData> unitData;

        private List<EquipmentData> equipmentData;

        private string objectiveText;

        private Mission.MissionState missionState;

        private List<ResourcesRewardCell> resourcesRewardCells = new List<ResourcesRewardCell>();

        private List<EquipmentRewardCell> equipmentRewardCells = new List<EquipmentRewardCell>();

        private List<UnitRewardCell> unitRewardCells = new List<UnitRewardCell>();

        /// <summary>
        /// Runs from UpdateView while the inherited isInitialized flag is false. Clearing the
        /// templates keeps them empty, so only clones show rewards. The one resource clone made
        /// here is the cell that UpdateResourceRewards writes to at index 0.
        /// </summary>
        protected override void Init()
        {
            successIcon.SetActive(false);
            failIcon.SetActive(false);

            resourceRewardCellTemplate.UpdateView(null);

            equipmentRewardCellTemplate.UpdateView(null);

            unitRewardCellTemplate.UpdateView(null);

            ResourcesRewardCell newResourceRewardCell = Instantiate(resourceRewardCellTemplate, resourceRewardCellTemplate.transform.parent);
            
            newResourceRewardCell.UpdateView(null);

            resourcesRewardCells.Add(newResourceRewardCell);

            base.Init();
        }

        public void UpdateView(ResourceCollection resourceCollection, List<UnitData> unitData, List<EquipmentData> equipmentData, string objectiveText, Mission.MissionState missionState)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.resourceCollection = resourceCollection;

            this.unitData = unitData;

            this.equipmentData = equipmentData;

            this.objectiveText = objectiveText;

            this.missionState = missionState;

            // A null resource collection hides the whole row over 0.3 seconds and skips every
            // other step, even if unit or equipment lists were passed.
            if (resourceCollection == null)
            {
                SetVisible(false, 0.3f);
                return;
            }

            SetVisible(true, 1f);

            // Clearing first means cells left over from a longer earlier list end up empty instead
            // of showing stale rewards.
            DisableAllCells();

            UpdateMissionSuccess();

            UpdateObjectiveName();

            UpdateResourceRewards();

            UpdateUnitRewards();

            UpdateEquipmentRewards();
        }

        private void DisableAllCells()
        {
            int count = unitRewardCells.Count;

            for (int i = 0; i < count; i++)
            {
                unitRewardCells[i].UpdateView(null);
            }

            count = resourcesRewardCells.Count;

            for (int i = 0; i < count; i++)
            { 
                resourcesRewardCells[i].UpdateView(null);
            }

            count = equipmentRewardCells.Count;

            for (int i = 0; i < count; i++)
            {
                equipmentRewardCells[i].UpdateView(null);
            }
        }

        private void UpdateMissionSuccess()
        {
            // Any state other than success or fail leaves both icons off.
            successIcon.SetActive(missionState == Mission.MissionState.MissionSuccess);
            failIcon.SetActive(missionState == Mission.MissionState.MissionFail);
        }

        private void UpdateObjectiveName()
        {
            objectiveName.text = objectiveText;

            successTextEffector.SetEnabled(missionState == Mission.MissionState.MissionSuccess);
        }

        private void UpdateResourceRewards()
        {
            if (resourceCollection == null)
            {
                return;
            }

            resourcesRewardCells[0].UpdateView(resourceCollection);
        }

        private void UpdateUnitRewards()
        {
            if (unitData == null)
            {
                return;
            }

            // Initialize more cells if needed.
            int countDelta = unitData.Count - unitRewardCells.Count;

            // With 3 cells pooled and 5 units, countDelta is 2 and two clones are added. With 5
            // pooled and 3 units it is negative, nothing is added, and the last two cells stay
            // cleared.
            for (int i = 0; i < countDelta; i++)
            {
                UnitRewardCell newUnitRewardCell = Instantiate(unitRewardCellTemplate, unitRewardCellTemplate.transform.parent);

                newUnitRewardCell.UpdateView(null);

                unitRewardCells.Add(newUnitRewardCell);
            }

            int count = unitData.Count;

            for (int i = 0; i < count; i++)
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

            // Initialize more cells if needed.
            int countDelta = equipmentData.Count - equipmentRewardCells.Count;

            for (int i = 0; i < countDelta; i++)
            {
                EquipmentRewardCell newEquipmentRewardCell = Instantiate(equipmentRewardCellTemplate, equipmentRewardCellTemplate.transform.parent);

                newEquipmentRewardCell.UpdateView(null);

                equipmentRewardCells.Add(newEquipmentRewardCell);
            }

            int count = equipmentData.Count;

            for (int i = 0; i < count; i++)
            {
                // The cell takes an Equipment rather than the data entry, so one is obtained from
                // each entry's id through Game.GenerateEquipment on every refresh.
                Equipment equipment = Game.GenerateEquipment(equipmentData[i].id);

                equipmentRewardCells[i].UpdateView(equipment);
            }
        }
    }
}
