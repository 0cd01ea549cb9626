/*
 * Serializable planet definition with display data, era and unlock settings, mission lists,
 * secondary objectives, map assemblies, and reward, resurrection and success-event settings. After
 * Unity deserializes it, OnAfterDeserialize reads minimum and maximum counts of additional easy,
 * medium and hard missions from string pairs into integer properties.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class PlanetData : GameElementData, ISerializationCallbackReceiver
    {
        public string name;
        public string description;
        public string difficultyDescription;
        public string sprite;
        public bool hidden;
        public string[] requiredEras;
        public bool startsUnlocked;
        public int adversaryTierModifier;
        public string[] spaceCoordinates;
        public bool startsWithAutoMission;

        // Missions
        public string[] missions;
        public string[] checkMissions;
        /// <summary>
        /// These three arrays each hold a minimum and a maximum as integer strings in their first
        /// two entries; later entries are ignored.
        /// </summary>
        public string[] additionalEasyMissions;
        public string[] additionalMediumMissions;
        public string[] additionalHardMissions;
        public string[] restrictMissionsByDifficulty;
        public string[] bossSquads;

        // Secondary Objectives
        public string[] secondaryObjectives;
        public int secondaryObjectiveCount;

        // Map Assemblies
        public string[] candidateMapAssemblies;
        public string[] initialMissionTriggers;

        // Rewards
        public string[] resourceRewardModifier;
        public int unitRewardLevelMinimum;
        public int unitRewardLevelMaximum;

        // Resurrection
        public int modAdversaryResurrectionChance;
        public string[] viableResurrectionRanks;

        // Rewards on Success
        public string successEventGroup;
        public int successEventChance;

        /// <summary>
        /// Set only in OnAfterDeserialize from additionalEasyMissions[0]; the matching Max property
        /// and the medium and hard properties follow the same pattern.
        /// </summary>
        public int MinEasyMissions
        {
            get;
            private set;
        }

        public int MaxEasyMissions
        {
            get;
            private set;
        }

        public int MinMediumMissions
        {
            get;
            private set;
        }

        public int MaxMediumMissions
        {
            get;
            private set;
        }

        public int MinHardMissions
        {
            get;
            private set;
        }

        public int MaxHardMissions
        {
            get;
            private set;
        }

        public void OnAfterDeserialize()
        {
            // int.Parse throws when an entry is not an integer, and indexing throws when an array
            // has fewer than two entries, so all three arrays need two numeric strings. For
            // example, additionalEasyMissions ["1","3"] gives MinEasyMissions 1 and
            // MaxEasyMissions 3.
            MinEasyMissions = int.Parse(additionalEasyMissions[0]);
            MaxEasyMissions = int.Parse(additionalEasyMissions[1]);
            MinMediumMissions = int.Parse(additionalMediumMissions[0]);
            MaxMediumMissions = int.Parse(additionalMediumMissions[1]);
            MinHardMissions = int.Parse(additionalHardMissions[0]);
            MaxHardMissions = int.Parse(additionalHardMissions[1]);
        }

        public void OnBeforeSerialize()
        {
        }
    }
}
