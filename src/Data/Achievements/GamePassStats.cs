using UnityEngine;

namespace Peltetix.SRRW.Data.Achievements
{
    /// <summary>
    /// The Xbox Game Pass achievements and stats. The platform's service is not available here: nothing is reported.
    /// </summary>
    public class GamePassStats : MonoBehaviour, IAchievementListener
    {
        /// <summary>
        /// Does nothing. Unlocks sent to this listener are dropped.
        /// </summary>
        public void UnlockAchievement(AchievementData achievement)
        {
        }

        /// <summary>
        /// Does nothing, so stats sent here are dropped.
        /// </summary>
        public void SetStat(string name, int value)
        {
        }
    }
}
