/*
 * Holds a skill's name, description, resource cost and trait ids.
 */
namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class SkillData : GameElementData
  {
    public string name;
    public string description;
    public int resourceCost;
    public string[] traits;
  }
}
