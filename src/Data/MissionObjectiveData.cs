/*
 * Serializable objective record: name, description and reward entries.
 */
namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MissionObjectiveData : GameElementData
    {
        public string name;
        public string description;
        public string[] rewards;
    }
}
