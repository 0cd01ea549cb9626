/*
 * Describes one step of mission logic as a flat set of optional settings grouped by region. The
 * regions cover the mission clock and triggers, events, fast travel, task and squad targeting and
 * changes, map assembly links, objectives, unlocks, mission conclusion, eras, tutorial and level
 * markers, and squad leader display. The class carries no behaviour beyond OnAfterDeserialize.
 * That callback turns the task faction and unlock type strings into enums and records whether each
 * string was given at all.
 */
using static Peltetix.SRRW.Engine.SRRWGame;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MissionLogicData : GameElementData, ISerializationCallbackReceiver
    {
		#region Mission
		// MissionOperator
		public int incrementMissionClock;
		/// <summary>
		/// Triggers to add and to remove are listed separately, so one entry can carry both.
		/// </summary>
		public string[] addMissionTriggers;
		public string[] removeMissionTriggers;
		#endregion

		#region Trigger
		// MissionTriggers
		public string missionTriggerID;
		/// <summary>
		/// Each trigger axis pairs a change string with an integer value, with X and Y kept
		/// separately.
		/// </summary>
		public string missionTriggerChangeX;
		public int missionTriggerValueX;
		public string missionTriggerChangeY;
		public int missionTriggerValueY;

		// EventBus
		public string triggerEvent;
		public string triggerHeroChatter;
		#endregion

		#region Event
		public string loadEvent;
		public bool triggerLoadedEvent;
		#endregion

		#region FastTravel & Task Context
		// Targeting
        public string overrideSourceViaTargetingLogic;

		// FastTravel
		public string fastTravelToTask;
        public string fastTravelToArea;
        public bool fastTravelToMultiOptionTarget;

        // FastTravel Time Logic
        public bool fastTravelCostsTime;
		#endregion

		#region Tasks
		// Targets
		public string taskID;
		public string[] taskTargetingLogic;
        public bool targetAllTasks;
        public bool surroundingTasksOnly;

        // Activation
        public bool spawnTask;
		public bool resolveTask;

		public string changeTaskState;
		#endregion

		#region Datatask
		public string[] addTaskLogic;
        public string[] removeTaskLogic;
		#endregion

		#region Transition
		public string transitionToTaskIcon;
		#endregion

		#region Comms
		public string changeTaskFaction;
        #endregion

        #region AssemblyChange
        public string[] mapAssemblyLink;
        public string[] initialMapAssemblyLinkMissionLogic;
        public bool dungeonMapAssemblyLink;

        public bool returnMapAssemblyLink;
        public string[] returnMissionLogic;
        #endregion

        #region Squads
        // Targets
        public string squadID;
        public bool missionAdversarySquad;
        public string squadTargetingLogic;
        public bool targetAllSquads;

        // Spawning
        public string[] spawnAdversaryFromRanks;
        public int minimumAdversaryHierarchyValue;
        public bool highestHierarchyValue;
        public bool subordinateToMissionAdversary;
        public string squadSpawnAreaID;
        public string squadSpawnTaskID;
        public string squadSpawnTargetingLogic;

        public string squadChangeMapSquadBehaviour;
        public bool moveSquadToBehaviourTask;
        public bool squadSuppressMapIntro;
        public bool enableManeuversOnSquad;

        public string[] addSquadTraits;
        public string[] removeSquadTraits;
        public string[] addBadges;

        public string triggerChatter;
        public bool chatterOnHierarchy;
        public bool revealOnHierarchy;

        public bool killSquad;
        public bool withdrawSquad;
        public bool triggerCombat;

        public string[] addTraitsToPlayerUnits;
        public string[] addTraitsToSquadUnits;
        public string[] tagsForSquadUnits;
        public bool announceTraitGain;

        public string[] addPlayerSquadTraits;
        public string[] removePlayerSquadTraits;

        public string[] killSquadIDs;
        #endregion

        #region Objectives
        // Objectives
        public string[] addSecondaryObjectives;
        public string[] removeSecondaryObjectives;
        public string[] succeedSecondaryObjectives;
        public string[] failSecondaryObjectives;
        #endregion

        #region Transforms
        // Transforms
        public int modAdversaryTier;
		#endregion

		#region Unlocks
		// Reveal
		public bool revealAllMapAdversaries;

		// Spawn
		public bool spawnBoss;

		// Merchants
		public bool clearAllMerchants;
        #endregion

        #region Logic
        public string[] followUpMissionLogic;
		#endregion

		#region Conclusion
		public bool missionSuccess;
		public bool missionFail;
		public bool planetSuccess;
		public bool gameSuccess;
		public bool allowCamaraderieGame;
		public bool allowMissionSuccess;
		#endregion

		#region Deaths
		public bool suppressHierarchyDeaths;
		public bool unsuppressHierarchyDeaths;
		#endregion

		#region Unlocks
		public string unlockType;
		public string[] unlockIDs;
		public string[] relockIDs;
		public string[] unlockBaseDialoguesByTags;
		#endregion

		#region Context
		// Missions
		public bool removeAllMissionsFromPlanet;
		public string[] addMissionsToPlanetByID;
		public string[] addMissionsToPlanetByDifficulty;
		public string instanceMission;
		public string[] unrestrictMissionsByDifficulty;
		#endregion

		#region Eras
		public bool goToNextEra;
		#endregion

		#region Tutorial
		public int completeTutorialStep;
		public bool completeTutorial;
		#endregion

		#region Level
		public string levelStart;
		public string levelComplete;
		public string levelFail;
		#endregion

		#region Squad Leader Override
		public bool setSquadLeaderModeHidden;
		public bool setSquadLeaderModeMapOnly;
		public bool setSquadLeaderModeFull;
		public string setSquadLeaderAlternativeMapAnimation;
		public bool clearSquadLeaderAlternativeMapAnimation;
        #endregion

        /// <summary>
        /// True whenever changeTaskFaction is non-empty. It is needed because ChangeTaskFaction
        /// falls back to Faction.None and cannot alone tell an empty field from a given one.
        /// </summary>
        public bool HasChangeTaskFaction
        {
            get;
            private set;
        }

        public Faction ChangeTaskFaction
        {
            get;
            private set;
        }

        // Unlocks
        public bool HasUnlockType
        {
            get;
            private set;
        }

        /// <summary>
        /// Falls back to MetaPurchasedUnlocks, so an empty unlockType reads the same as that value
        /// here; HasUnlockType separates the two cases.
        /// </summary>
        public UnlockType UnlockType
        {
            get;
            private set;
        }

        /// <summary>
        /// Runs after Unity fills the fields; the flags and enums below are unset until then and
        /// are not recomputed if the strings change later.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            HasChangeTaskFaction = !string.IsNullOrEmpty(changeTaskFaction);
            ChangeTaskFaction = changeTaskFaction.ToEnum(Faction.None);
            HasUnlockType = !string.IsNullOrEmpty(unlockType);
            UnlockType = unlockType.ToEnum(UnlockType.MetaPurchasedUnlocks);
        }

        /// <summary>
        /// Empty because the derived values are never written back; only the string fields are
        /// saved.
        /// </summary>
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }
    }
}
