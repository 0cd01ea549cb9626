namespace Peltetix.SRRW.Data.Achievements
{
    /// <summary>
    /// A platform's achievement service, told by the <see cref="Engine.AchievementProfile"/> of each
    /// achievement unlocked and each recorded stat.
    /// </summary>
    public interface IAchievementListener
    {
        void UnlockAchievement(AchievementData achievement);
        /// <summary>
        /// Stats are identified by name and carry only integer values.
        /// </summary>
        void SetStat(string name, int value);
    }
}
