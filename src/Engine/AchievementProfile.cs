/*
 * Keeps the player's unlocked achievement IDs and named counters in serialized lists that are
 * stored with the player profile, and mirrors every change to the registered achievement
 * listeners. The game data and listeners are not serialized, so Initialize has to run after the
 * profile is loaded: it sets them and replays every stored counter and every unlocked achievement
 * that has data, so the listener matches the profile. Each Record method then either unlocks an ID
 * through Unlock, which saves the profile at once, or adds one to a named counter through
 * Increment, which pushes the new value but doesn't save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Data.Achievements;

namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// The player's achievements, kept in the player profile: the achievements unlocked and the
    /// counters the game records (kills, unlocks, victories). Each change is told to the
    /// achievement listeners (the platform stats).
    /// </summary>
    [Serializable]
    public class AchievementProfile
    {
        /// <summary>
        /// A named counter; the name is the string passed to Increment, e.g. "PlayerVictory".
        /// </summary>
        [Serializable]
        private class Stat
        {
            public string name;
            public int value;
        }

        /// <summary>
        /// Achievement IDs in unlock order; Unlock never adds an ID twice.
        /// </summary>
        [SerializeField]
        private List<string> unlockedAchievements = new List<string>();

        [SerializeField]
        private List<Stat> stats = new List<Stat>();

        /// <summary>
        /// Null until Initialize; IsInitialized reports exactly this.
        /// </summary>
        [NonSerialized]
        private GameData gameData;

        /// <summary>
        /// Replaced by a new list on each Initialize, so listeners from an earlier call are
        /// dropped.
        /// </summary>
        [NonSerialized]
        private List<IAchievementListener> listeners = new List<IAchievementListener>();

        public bool IsInitialized()
        {
            return gameData != null;
        }

        /// <summary>
        /// A null listener is allowed: the replay then reaches nobody, but the game data is still
        /// set for later unlocks.
        /// </summary>
        public void Initialize(GameData gameData, IAchievementListener listener)
        {
            this.gameData = gameData;
            listeners = new List<IAchievementListener>();
            if (listener != null)
            {
                listeners.Add(listener);
            }

            // Bring the listeners up to date with what the profile holds.
            foreach (var stat in stats)
            {
                foreach (var l in listeners)
                {
                    l.SetStat(stat.name, stat.value);
                }
            }
            // A stored ID with no entry in the game's achievement data is kept in the profile but
            // not sent to listeners.
            foreach (var id in unlockedAchievements)
            {
                if (gameData.AchievementData.TryGetValue(id, out var data))
                {
                    foreach (var l in listeners)
                    {
                        l.UnlockAchievement(data);
                    }
                }
            }
        }

        /// <summary>
        /// Both entry points go through Unlock, so recording either one twice has no further
        /// effect.
        /// </summary>
        public void RecordAchievementID(string achievementID) => Unlock(achievementID);
        public void RecordDifficultyAchievement(string achievementID) => Unlock(achievementID);

        /// <summary>
        /// Each counter name below is created on its first increment.
        /// </summary>
        public void RecordPlayerVictory() => Increment("PlayerVictory");
        public void RecordPlayerDeath() => Increment("PlayerDeath");
        public void RecordFinishTutorial1() => Increment("FinishTutorial1");
        public void RecordFinishTutorial2() => Increment("FinishTutorial2");
        public void RecordDefeatAdversary() => Increment("DefeatAdversary");
        public void RecordDefeatChampion() => Increment("DefeatChampion");
        public void RecordDefeatWarMachine1() => Increment("DefeatWarMachine1");
        public void RecordDefeatWarMachine2() => Increment("DefeatWarMachine2");
        public void RecordDefeatWarMachine3() => Increment("DefeatWarMachine3");
        public void RecordDefeatCommodore() => Increment("DefeatCommodore");
        public void RecordDefeatOverlord() => Increment("DefeatOverlord");
        public void RecordImperiumKill() => Increment("ImperiumKill");
        public void RecordTechKill() => Increment("TechKill");
        public void RecordGangsterKill() => Increment("GangsterKill");
        public void RecordManufacturerKill() => Increment("ManufacturerKill");
        public void RecordExecuteCombo() => Increment("ExecuteCombo");
        public void RecordUnlockCombo() => Increment("UnlockCombo");
        public void RecordUnlockHero() => Increment("UnlockHero");
        public void RecordUnlockHeroPerk() => Increment("UnlockHeroPerk");
        public void RecordUnlockSquadPerk() => Increment("UnlockSquadPerk");
        public void RecordUnlockCamaraderieLevel() => Increment("UnlockCamaraderieLevel");
        public void RecordUnlockMetaProgressionReward() => Increment("UnlockMetaProgressionReward");
        public void RecordUnlockProgeny() => Increment("UnlockProgeny");

        /// <summary>
        /// Linear search by name; a missing counter is added at 0 and becomes 1, e.g. the first
        /// RecordTechKill sends ("TechKill", 1).
        /// </summary>
        private void Increment(string statName)
        {
            var stat = stats.Find(s => s.name == statName);
            if (stat == null)
            {
                stat = new Stat { name = statName };
                stats.Add(stat);
            }
            stat.value++;

            foreach (var l in listeners)
            {
                l.SetStat(stat.name, stat.value);
            }
        }

        private void Unlock(string achievementID)
        {
            // Null, empty or already unlocked IDs are ignored, so no save and no listener call
            // happen for them.
            if (string.IsNullOrEmpty(achievementID) || unlockedAchievements.Contains(achievementID))
            {
                return;
            }
            unlockedAchievements.Add(achievementID);
            // Saved before listeners are told, so the unlock is kept even when the game data is
            // missing.
            PlayerProfile.Save();

            // Before Initialize, or for an ID without data, the unlock is only stored; Initialize
            // replays it later if the data exists then.
            if (gameData != null && gameData.AchievementData.TryGetValue(achievementID, out var data))
            {
                foreach (var l in listeners)
                {
                    l.UnlockAchievement(data);
                }
            }
        }
    }
}
