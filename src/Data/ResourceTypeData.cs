/*
 * Holds one resource type's display strings, its persistent flag and its resetOnAbandonMission
 * flag.
 */
namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class ResourceTypeData : GameElementData
  {
    public string name;
    public string icon;
    public string colour;
    public string description;
    public bool persistent;
    public bool resetOnAbandonMission;
    public string uiType;
  }
}
