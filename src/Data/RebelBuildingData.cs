/*
 * Records whether a rebel building starts unlocked and derives its UI building type from the
 * inherited id, parsing it once on first read and caching the result.
 */
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class RebelBuildingData : GameElementData
  {
    public enum UIBuildingType
    {
      None,
      Launch,
      Exchange,
      Armory,
      Lab,
      Cave,
      Forge,
      Barracks,
      Canteen,
      Exit,
      Hierarchy,
      Dialogue,
      DialogueComplete
    }

    public bool startsUnlocked;

    public UIBuildingType BuildingType
    {
      get
      {
        // Case is ignored, so an id of "armory" gives Armory, and a null or unmatched id gives
        // None. The flag is never reset, so later changes to id are not seen.
        if (!isBuildingTypeConfigured)
        {
          if (!System.Enum.TryParse(id, true, out buildingType))
          {
            buildingType = UIBuildingType.None;
          }

          isBuildingTypeConfigured = true;
        }

        return buildingType;
      }
    }
    private bool isBuildingTypeConfigured;
    private UIBuildingType buildingType;
  }
}
