/*
 * Serializable mission definition covering unlocking, map assemblies, adversaries, objectives,
 * events and rewards. After Unity deserializes it, OnAfterDeserialize turns the difficulty string
 * into the Difficulty enum, which stays unset before that callback runs.
 */
using static Peltetix.SRRW.Engine.Mission;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MissionData : GameElementData, ISerializationCallbackReceiver
    {
        public int tier;
        public string difficulty;
        public string name;
        public string description;
        public string[] requiredEras;
        public bool startsUnlocked;
        public string[] viableMapAssemblies;
        public string[] viableDungeonMapAssemblies;
        public bool viableAutoMission;
        public bool skipRebelBase;

        public string primaryObjective;
        public string bossUnitID;
        public string[] adversaryRankCandidates;
        public string[] revealAdversaryRanks;
        public string[] adversarySuccessBadges;
        public string[] adversaryRetreatBadges;
        public string[] playerKillBadges;
        public string[] initialSecondaryObjectives;
        public string[] initialTriggers;
        public int activeQuestLimit;

        public string initialLoadedEvent;
        public string restrictedDescription;
        public string[] initialMissionLogic;
        public string[] initialDungeonMissionLogic;

        public string successEvent;
        public string failEvent;
        public string successEventGroup;
        public int successEventChance;
        public string[] rewards;
        public string[] completionBonusRewards;
        public string[] rewardGenerationGroups;
        public bool incrementGameProgress;
        public bool skipMissionCompletionSequence;

        public bool isTutorial1;
        public bool isTutorial2;

        /// <summary>
        /// Derived from difficulty in OnAfterDeserialize and not itself serialized.
        /// </summary>
        public Difficulty Difficulty
        {
            get;
            private set;
        }

        /// <summary>
        /// Implemented as a public method, so it can also be called directly to recompute
        /// Difficulty after difficulty changes; ToEnum receives Difficulty.None as its fallback.
        /// </summary>
        public void OnAfterDeserialize()
        {
            Difficulty = difficulty.ToEnum(Difficulty.None);
        }

        /// <summary>
        /// Empty because Difficulty is never written back; only the difficulty string is saved.
        /// </summary>
        public void OnBeforeSerialize()
        {

        }
    }
}
