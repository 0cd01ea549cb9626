/*
 * Fills a mission's details panel. The primary objective goes in a fixed cell, and each initial
 * secondary objective gets a cell obtained from an object pool. The side-objective header shows
 * only when there is at least one secondary objective.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class MissionSelectionDetailsPanel : AnimatingPanel
	{
		[Header("MissionSelectionDetailsPanel")]
		[SerializeField]
		private MissionSelectionObjectiveCell mainObjective = null;
		[SerializeField]
		private GameObject sideObjectiveHeader = null;
		[SerializeField]
		private ObjectPool sideObjectivePool = null;

		public void Configure(MissionData missionData)
		{
			MissionObjectiveData data = Game.GetMissionObjectiveData(missionData.primaryObjective);
			mainObjective.Configure(data);
			sideObjectiveHeader.SetActive(missionData.initialSecondaryObjectives.Length > 0);
			// Cleared before obtaining new cells so each Configure call builds the side-objective
			// list from scratch.
			sideObjectivePool.Clear<MissionSelectionObjectiveCell>();
			for (int i = 0, imax = missionData.initialSecondaryObjectives.Length; i < imax; i++)
			{
				MissionObjectiveData sideObjectiveData = Game.GetMissionObjectiveData(missionData.initialSecondaryObjectives[i]);
				MissionSelectionObjectiveCell sideObjective = sideObjectivePool.Obtain<MissionSelectionObjectiveCell>();
				sideObjective.Configure(sideObjectiveData);
			}
		}
	}
}
