using UnityEngine;

namespace Peltetix.SRRW.Data.Achievements
{
    /// <summary>
    /// Sends the achievements the player earns to Xbox Live (Game Pass).
    /// </summary>
    public class GamePassStats : MonoBehaviour, IAchievementListener
    {
        // Stand-in for Xbox Live (Game Pass): it is not present here, so the service answers "not available".
        public bool IsAvailable => false;

        public void UnlockAchievement(string achievementID)
        {
            // The client is not available: nothing is sent.
        }
    }
}
