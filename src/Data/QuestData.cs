/*
 * Holds one quest's serialized settings: its name, unlock flag, weight and limit, and lists of
 * unit class and quest ids.
 */
using System;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class QuestData : GameElementData
  {
    public string name;
    public bool major;
    public bool startsUnlocked;
    public int weight;
    public int limit;
    public string[] requiredUnitClasses;
    public string[] restrictedUnitClasses;
    public string[] lockQuests;
  }
}
