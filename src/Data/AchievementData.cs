using System;

namespace Peltetix.SRRW.Data
{
    /// <summary>
    /// Holds per-platform identifiers for the same achievement.
    /// </summary>
    [Serializable]
    public class AchievementData : GameElementData
    {
        /// <summary>
        /// Steam Data
        /// </summary>
        public string steamID;

        /// <summary>
        /// Game Pass Data
        /// </summary>
        public string gamePassID;

        /// <summary>
        /// PSN Data
        /// </summary>
        public string psnID;
    }
}
