/*
 * Serializable door entry: name, description, tags, a time cost and mission logic entries.
 */
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MapDoorData : GameElementData
    {
        public string name;
        public string description;
        public string[] tags;
        public int timeCost;
        public string[] missionLogic;
    }
}
