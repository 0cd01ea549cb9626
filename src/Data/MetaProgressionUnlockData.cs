/*
 * Meta unlock data extended with a required point total.
 */
namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MetaProgressionUnlockData : MetaUnlockData
    {
        public int requiredPoints;
    }
}
