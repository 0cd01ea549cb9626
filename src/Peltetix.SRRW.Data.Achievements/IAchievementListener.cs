namespace Peltetix.SRRW.Data.Achievements
{
    /// <summary>
    /// A platform service told about the achievements the player earns (GameController's "IAchievementListeners").
    /// </summary>
    public interface IAchievementListener
    {
        bool IsAvailable { get; }

        void UnlockAchievement(string achievementID);
    }
}
