/*
 * Shows a boss portrait and a countdown driven by a MissionTrigger, and keeps the countdown
 * current by listening to that trigger's update event. SetMissionTrigger moves the subscription
 * from any earlier trigger to the new one, then sets the portrait and the initial countdown.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Shows the arriving boss and a countdown until its arrival.
	/// </summary>
	public class BossArrivalPanel : AnimatingPanel
	{
		[Header("Boss Arrival Panel")]
		[SerializeField] UnitPortrait unitPortrait;
		[SerializeField] TextMeshProUGUI countdownText;

		public MissionTrigger MissionTrigger { get; private set; }
		public string UnitID { get; private set; }

		/// <summary>
		/// Sets the <see cref="MissionTrigger"/> used to drive the countdown.
		/// </summary>
		/// <param name="missionTrigger">The <see cref="MissionTrigger"/> reference.</param>
		public void SetMissionTrigger(MissionTrigger missionTrigger)
		{
			if (!isInitialized) { Init(); }

			// Unsubscribing before replacing the trigger keeps an old trigger from updating this
			// panel. Passing null only detaches; the shown portrait and countdown stay as they
			// were.
			if (MissionTrigger != null)
			{
				MissionTrigger.OnMissionTriggerUpdated -= OnMissionTriggerUpdated;
			}

			MissionTrigger = missionTrigger;

			if (MissionTrigger != null)
			{
				MissionTrigger.OnMissionTriggerUpdated += OnMissionTriggerUpdated;

				SetUnit(MissionTrigger.MissionTriggerData.bossArrivalUnitID);
				// The countdown is Y minus X, so Y 5 and X 3 shows 2.
				SetCountdown(MissionTrigger.Y - MissionTrigger.X);
			}
		}

		/// <summary>
		/// Reads the stored MissionTrigger property rather than the event argument.
		/// </summary>
		void OnMissionTriggerUpdated(MissionTrigger missionTrigger)
		{
			SetCountdown(MissionTrigger.Y - MissionTrigger.X);
		}

		void SetUnit(string unitID)
		{
			if (!isInitialized) { Init(); }

			UnitID = unitID;

			if (!string.IsNullOrEmpty(UnitID))
			{
				unitPortrait.SetPortrait(UnitID, null);
			}
		}

		void SetCountdown(int timeRemaining)
		{
			if (!isInitialized) { Init(); }

			// Only exactly 1 picks the singular string; 0, negatives and larger values use the
			// plural one.
			string identity = timeRemaining == 1 ? "bossArrivalPanelTimeSingular" : "bossArrivalPanelTime";

			countdownText.text = string.Format(Game.GetUIString(identity), string.Format("{0}{1}{2}", "<#FF0000>", timeRemaining, "</color>"));
		}
	}
}
