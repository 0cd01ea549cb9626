/*
 * A Unity-serialized record with two exclusion flags and lists of resources and hierarchy branches
 * to add.
 */
using System;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class GameUpdateData : GameElementData
  {
    public bool excludeNewGames;
    public bool excludeSavedGames;

    public string[] addResources;
    public string[] addHierarchyBranches;
  }
}
