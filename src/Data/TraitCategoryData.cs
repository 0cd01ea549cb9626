/*
 * Holds a trait category's name, icon, colour and reviveTraits flag.
 */
namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class TraitCategoryData : GameElementData
  {
    public string name;
    public string icon;
    public string colour;
    public bool reviveTraits;
  }
}
