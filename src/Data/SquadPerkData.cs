/*
 * Describes a squad perk and exposes its required eras as a set built lazily from the serialized
 * array.
 */
using System.Collections.Generic;

namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class SquadPerkData : GameElementData
  {
    public string name;
    public string description;
    public string verboseDescription;
    public string type;
    public string[] requiredEras;
    public bool startsUnlocked;
    public bool startsSelected;
    public string[] squadTraits;
    public string[] resources;
    public string[] equipment;

    private HashSet<string> requiredErasHashSet;

    public HashSet<string> RequiredErasHashSet
    {
      get
      {
        // The set is built on the first read and then cached. requiredEras must be non-null by
        // that time, and later changes to the array are not reflected.
        if (requiredErasHashSet == null)
        {
          requiredErasHashSet = new HashSet<string>(requiredEras);
        }

        return requiredErasHashSet;
      }
    }
  }
}
