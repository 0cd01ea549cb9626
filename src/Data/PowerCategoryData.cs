/*
 * Serializable display data for a power category: sprite, name and colour.
 */
namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class PowerCategoryData : GameElementData
    {
        public string sprite;
        public string name;
        public string colour;
    }
}
