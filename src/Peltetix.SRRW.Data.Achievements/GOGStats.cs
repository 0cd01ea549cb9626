using UnityEngine;

namespace Peltetix.SRRW.Data.Achievements
{
    /// <summary>
    /// Sends the achievements the player earns to the GOG Galaxy client.
    /// </summary>
    public class GOGStats : MonoBehaviour, IAchievementListener
    {
        // Stand-in for the GOG Galaxy client: it is not present here, so the service answers "not available".
        public bool IsAvailable => false;

        public void UnlockAchievement(string achievementID)
        {
            // The client is not available: nothing is sent.
        }
    }
}
