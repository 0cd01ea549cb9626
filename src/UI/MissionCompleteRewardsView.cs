/*
 * Builds the rewards panel of the mission-complete screen and reveals it piece by piece. Configure
 * must run first: it stores the mission, hides every cell and title, resets the secondary cursor,
 * and makes sure one primary cell and at least one cell per secondary objective exist. The Show
 * methods are then called in sequence, showing the primary rewards and then each secondary
 * objective in list order until ShowNextSecondaryObjective returns false. Rewards come from
 * Game.GetRewards, and the unlockables it also returns are not displayed.
 */
using System.Collections.Generic;
using UnityEngine;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class MissionCompleteRewardsView : FadeAndScalePanel
    {
        [Header("Rewards View")]

        [SerializeField]
        private MissionCompleteObjectiveRewardCell objectiveRewardCellTemplate = null;

        [SerializeField]
        private Transform primaryObjectiveContainer = null;

        [SerializeField]
        private Transform secondaryObjectiveContainer = null;

        [Header("Titles")]

        [SerializeField]
        private FadeAndScalePanel primaryObjectiveTitle = null;

        [SerializeField]
        private FadeAndScalePanel secondaryObjectiveTitle = null;

        [SerializeField]
        private FadeAndScalePanel bonusRewardsTitle = null;

        /// <summary>
        /// Cell pools grow as needed and are never destroyed, and surplus cells stay inactive after
        /// DisableAllCells.
        /// </summary>
        private List<MissionCompleteObjectiveRewardCell> primaryObjectiveCells = new List<MissionCompleteObjectiveRewardCell>();
        private List<MissionCompleteObjectiveRewardCell> secondaryObjectiveCells = new List<MissionCompleteObjectiveRewardCell>();

        private Mission mission;

        /// <summary>
        /// Holds the position of the next secondary objective to show. DisableAllCells resets it to
        /// 0 and ShowNextSecondaryObjective advances it.
        /// </summary>
        private int currentSecondaryObjectiveIndex = 0;

        protected override void Init()
        {
            // The template only serves as a source for clones, so it is hidden rather than shown
            // as a cell.
            objectiveRewardCellTemplate.gameObject.SetActive(false);

            base.Init();
        }

        public void Configure(Mission mission)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.mission = mission;

            // Hides every existing cell and title and resets the secondary cursor, so a new
            // mission never shows the previous one's rows.
            DisableAllCells();

            // The primary cell is created once, even when mission is null, so index 0 exists for
            // ShowPrimaryObjective after any Configure call.
            if(primaryObjectiveCells.Count == 0)
            {
                MissionCompleteObjectiveRewardCell newPrimaryCell = Instantiate(objectiveRewardCellTemplate, primaryObjectiveContainer);

                newPrimaryCell.gameObject.SetActive(false);

                primaryObjectiveCells.Add(newPrimaryCell);
            }

            // Just set up our secondary cells.
            if (mission != null)
            {
                // With 4 secondary objectives and 2 cells pooled, the delta is 2 new cells. With 1
                // objective and 2 cells, the delta is negative and none are created.
                int countDelta = mission.SecondaryObjectives.Count - secondaryObjectiveCells.Count;

                for (int i = 0; i < countDelta; i++)
                {
                    MissionCompleteObjectiveRewardCell newSecondaryCell = Instantiate(objectiveRewardCellTemplate, secondaryObjectiveContainer);

                    newSecondaryCell.gameObject.SetActive(false);

                    secondaryObjectiveCells.Add(newSecondaryCell);
                }
            }
        }

        public void ShowPrimaryObjective(float transitionTime = 1f)
        {
            if (!isInitialized)
            {
                Init();
            }

            // mission is only set through Configure, so a non-null value also means the primary
            // cell at index 0 exists.
            if(mission == null)
            {
                return;
            }

            ResourceCollection resources;

            List<UnitData> unitRewards;

            List<EquipmentData> equipmentRewards;

            Dictionary<SRRWGame.UnlockType, List<string>> unlockables;

            Game.GetRewards(mission.MissionData.rewards, out resources, out unitRewards, out equipmentRewards, out unlockables, false);

            //Need to Set the first primaryObjectiveCell.
            primaryObjectiveCells[0].UpdateView(resources, unitRewards, equipmentRewards, mission.Name, mission.State);
        }

        //return false if no more secondary objectives are available.
        public bool ShowNextSecondaryObjective(float transitionTime = 1f)
        {
            if (!isInitialized)
            {
                Init();
            }

            // With 2 secondary objectives, successive calls return true, true and then false,
            // leaving the cursor at 2. Cells exist only for the objectives counted at Configure
            // time.
            if(Game == null || mission == null || currentSecondaryObjectiveIndex >= mission.SecondaryObjectives.Count)
            {
                return false;
            }

            //Show REWARDS for the indexed secondary objective
            MissionObjective missionObjective = mission.SecondaryObjectives[currentSecondaryObjectiveIndex];

            ResourceCollection resources;

            List<UnitData> unitRewards;

            List<EquipmentData> equipmentRewards;

            Dictionary<SRRWGame.UnlockType, List<string>> unlockables;

            Game.GetRewards(missionObjective.MissionObjectiveData.rewards, out resources, out unitRewards, out equipmentRewards, out unlockables, false);

            //Need to Set the secondaryObjectiveCell of the indexed type.
            MissionCompleteObjectiveRewardCell newObjectiveRewardCell = secondaryObjectiveCells[currentSecondaryObjectiveIndex];

            // Objective state is reduced to two outcomes: Succeeded shows as success and every
            // other state as fail, which sets the cell's icons and text effect.
            newObjectiveRewardCell.UpdateView(resources, unitRewards, equipmentRewards, missionObjective.Name, missionObjective.State == MissionObjective.ObjectiveState.Succeeded ? Mission.MissionState.MissionSuccess : Mission.MissionState.MissionFail);

            currentSecondaryObjectiveIndex++;

            return true;
        }

        public void ShowPrimaryObjectiveTitle(float transitionTime = 1f)
        {
            if (!isInitialized)
            {
                Init();
            }

            if(mission == null)
            {
                return;
            }

            primaryObjectiveTitle.SetVisible(true, transitionTime);
        }

        public void ShowSecondaryObjectiveTitle(float transitionTime = 1f)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (mission == null)
            {
                return;
            }

            secondaryObjectiveTitle.SetVisible(true, transitionTime);
        }

        public void ShowBonusRewardsTitle(float transitionTime = 1f)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (mission == null)
            {
                return;
            }

            bonusRewardsTitle.SetVisible(true, transitionTime);
        }

        public void DisableAllCells()
        {
            int numCells = primaryObjectiveCells.Count;

            for(int i = 0; i < numCells; i++)
            {
                primaryObjectiveCells[i].gameObject.SetActive(false);
            }

            numCells = secondaryObjectiveCells.Count;

            for(int i = 0; i < numCells; i++)
            {
                secondaryObjectiveCells[i].gameObject.SetActive(false);
            }

            primaryObjectiveTitle.gameObject.SetActive(false);

            secondaryObjectiveTitle.gameObject.SetActive(false);

            bonusRewardsTitle.gameObject.SetActive(false);

            // Configure runs this first, so each configured mission starts its secondary reveal
            // from the first objective.
            currentSecondaryObjectiveIndex = 0;
        }
    }
}
