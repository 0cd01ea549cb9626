/*
 * Abstract serializable base for meta unlocks. It holds display text, required eras and lists of
 * IDs that an unlock opens across planets, missions, perks, equipment, dialogues, buildings, units
 * and other purchased unlocks. RequiredErasHashSet exposes the eras as a set for lookups.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public abstract class MetaUnlockData : GameElementData
    {
        public string name;
        public string description;
        public string verboseDescription;
        public string[] requiredEras;
        public string[] unlockPlanets;
        public string[] unlockMissions;
        public string[] unlockSquadPerks;
        public string[] unlockEquipment;
        public string[] unlockBaseDialogues;
        public string[] unlockRebelBuildings;
        public string[] unlockUnits;
        public string[] unlockMetaPurchasedUnlocks;
        public string[] unlockHeroPerks;

        private HashSet<string> requiredErasHashSet;
        public HashSet<string> RequiredErasHashSet
        {
            get
            {
                // Built on first read and then cached, so later changes to requiredEras are not
                // reflected in the set.
                if (requiredErasHashSet == null)
                {
                    requiredErasHashSet = new HashSet<string>(requiredEras);
                }
                return requiredErasHashSet;
            }
        }
    }
}
