/*
 * Fills a mission-select panel with the mission's name. If the selected planet has active quests
 * in that mission, it also lists one line per quest, giving the quest name and its current step
 * out of its total steps; otherwise it hides the quest text.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class MissionSelectMissionName : AnimatingPanel
	{
		[Header("MissionSelectMissionName")]
		[SerializeField]
		private TextMeshProUGUI missionNameText = null;
		[SerializeField]
		private TextMeshProUGUI questsText = null;

		public void Configure(MissionData missionData)
		{
			missionNameText.text = missionData.name;

			List<Quest> quests = Game.GetActiveQuestsInMission(Game.CurrentPlanetSet.SelectedPlanet, missionData);
			if (quests.Count > 0)
			{
				questsText.gameObject.SetActive(true);
				// Cleared before the loop because each quest line is appended with +=, so without
				// it lines from the previously shown mission would remain.
				questsText.text = "";
				foreach (Quest quest in quests)
				{
					Quest.QuestStep currentStep = quest.GetCurrentStep();
					List<QuestStepData> questSteps = Game.GetQuestSteps(quest.ID);
					questsText.text += string.Format("{0} (Step {1} of {2})\n", quest.QuestData.name, currentStep.step.step, questSteps.Count);
				}
			}
			else
			{
				questsText.gameObject.SetActive(false);
			}
		}
	}
}
