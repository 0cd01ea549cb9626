/*
 * Meta unlock data plus a type, resource cost and starts-unlocked flag.
 */
namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MetaPurchasedUnlockData : MetaUnlockData
    {
        public string type;
        public string resourceType;
        public int resourceCost;
        public bool startsUnlocked;
    }
}
