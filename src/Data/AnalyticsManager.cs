/*
 * Static event hooks that, as written, only write a fixed message and their arguments to the Unity
 * console. The nested RunData and RunLossData classes turn run results into an EventData
 * dictionary through GenerateEventData, which creates an empty dictionary and lets the virtual
 * PopulateEventData fill it, so a subclass adds keys by overriding and calling the base first.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	public static class AnalyticsManager
	{
		public static void TutorialStart()
		{
			Debug.Log("AnalyticsManager: TutorialStart");
		}

		public static void TutorialSkip()
		{
			Debug.Log("AnalyticsManager: TutorialSkip");
		}

		public static void TutorialStep(int step)
		{
			Debug.LogFormat("AnalyticsManager: TutorialStep (step={0})", step);
		}

		public static void TutorialComplete()
		{
			Debug.Log("AnalyticsManager: TutorialComplete");
		}

		public static void LevelStart(string name)
		{
			Debug.LogFormat("AnalyticsManager: LevelStart (name={0})", name);
		}

		public static void LevelComplete(string name)
		{
			Debug.LogFormat("AnalyticsManager: LevelComplete (name={0})", name);
		}

		public static void LevelFail(string name)
		{
			Debug.LogFormat("AnalyticsManager: LevelFail (name={0})", name);
		}

		public static void LevelUp(string unitID, int level)
		{
			Debug.LogFormat("AnalyticsManager: LevelUp (unit={0},level={1})", unitID, level);
		}

		public static void LoadGame()
		{
			Debug.Log("AnalyticsManager: LoadGame");
		}

		public static void StartNewRun()
		{
			Debug.Log("AnalyticsManager: StartNewRun");
		}

		/// <summary>
		/// Reads unit.UnitData.id for the message, so the unit passed in must not be null.
		/// </summary>
		public static void EnemyKill(Unit unit)
		{
			Debug.LogFormat("AnalyticsManager: EnemyKill (unit={0})", unit.UnitData.id);
		}

		public static void HeroDeath(Unit unit)
		{
			Debug.LogFormat("AnalyticsManager: HeroDeath (unit={0})", unit.UnitData.id);
		}

		public static void HeroUnlock(string unitID, int prestige)
		{
			Debug.LogFormat("AnalyticsManager: HeroUnlock (unit={0}, prestige={1})", unitID, prestige);
		}

		public static void RunLoss(RunLossData data)
		{
			Debug.Log("AnalyticsManager: RunLoss");
		}

		public static void RunWin(RunData data)
		{
			Debug.Log("AnalyticsManager: RunWin");
		}

		public class RunData
		{
			public string difficulty;
			public int techGained;
			public int dnaGained;
			public int creditsGained;
			public int prestigeGained;
			public string heroUnitIDs;
			public string heroUnitLevels;

			/// <summary>
			/// Passes no arguments to EventData, so the constructor's loop does nothing and the
			/// dictionary starts empty before PopulateEventData runs.
			/// </summary>
			public EventData GenerateEventData()
			{
				var data = new EventData();
				PopulateEventData(data);
				return data;
			}

			protected virtual void PopulateEventData(EventData eventData)
			{
				eventData["difficulty"] = difficulty;
				eventData["tech_gained"] = techGained;
				eventData["dna_gained"] = dnaGained;
				eventData["credits_gained"] = creditsGained;
				eventData["prestige_gained"] = prestigeGained;
				eventData["hero_unit_ids"] = heroUnitIDs;
				eventData["hero_unit_levels"] = heroUnitLevels;
			}
		}

		public class RunLossData : RunData
		{
			public string enemySquadID;

			/// <summary>
			/// Calling the base first writes the seven shared keys, then enemy_squad_id is added,
			/// giving eight entries.
			/// </summary>
			protected override void PopulateEventData(EventData eventData)
			{
				base.PopulateEventData(eventData);
				eventData["enemy_squad_id"] = enemySquadID;
			}
		}

		public class EventData : Dictionary<string, object>
		{
			/// <summary>
			/// Reads the arguments as alternating key and value from index 0; a key that isn't a
			/// string throws InvalidCastException at the cast. With ("a", 1, "b") the loop sets a=1
			/// at i=1, then i=3 fails i&lt;3, so an unpaired trailing key is dropped; a repeated
			/// key keeps its last value.
			/// </summary>
			public EventData(params object[] keyValuePairs)
			{
				for (int i = 1, len = keyValuePairs.Length; i < len; i += 2)
					this[(string)keyValuePairs[i - 1]] = keyValuePairs[i];
			}
		}
	}
}
