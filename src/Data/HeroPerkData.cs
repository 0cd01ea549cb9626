using System.Collections.Generic;

namespace Peltetix.SRRW.Data
{
    /// <summary>
    /// A container for data that is associated to flavors a player can select
    /// on level start to advance their hero's stats.
    /// </summary>
    [System.Serializable]
    public class HeroPerkData : GameElementData
    {
        public string unitClass;
        public string group;
        public int order;
        public string description;
        public string verboseDescription;
        public string icon;
        public string descriptiveIcon;
        public string descriptiveIconText;
        public string[] requiredEras;

        /// <summary>
        /// Private and unmarked, so Unity's serializer skips it and the cache starts empty on each
        /// loaded instance.
        /// </summary>
        private HashSet<string> requiredErasHashSet;
        /// <summary>
        /// Built on first read and cached, so later edits to requiredEras are not reflected.
        /// requiredEras must be non-null by then, since the HashSet constructor throws on null.
        /// Duplicate eras collapse to one entry.
        /// </summary>
        public HashSet<string> RequiredErasHashSet
        {
            get
            {
                if (requiredErasHashSet == null)
                {
                    requiredErasHashSet = new HashSet<string>(requiredEras);
                }
                return requiredErasHashSet;
            }
        }

        public bool starter;
        public string[] unlockHeroPerks;
        public int resourceCost;

        // This bool determines whether the perk starts unlocked.
        public bool startsUnlocked;

        // This bool determines whether the perk starts purchased.
        public bool startsPurchased;

        // The sets of things that are modified, each given as strings
        // that are interpreted at runtime.

        // Game-wide traits that you heroes shall have when they enter the field.
        public string[] traits;

        // UnitProperty modifications
        public string[] unitModifiers;
        
        // Empowerment trait multipliers
        public string[] powerModifiers;
    }
}
