/*
 * Holds one weighted entry in a reward generation group: equipment tag, level range and slot
 * filters, camaraderie card tags, and fallback and additional resource ids.
 */
using System;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class RewardGenerationData : GameElementData
  {
    public string group;
    public int groupWeight;
    public string[] equipmentTags;
    public bool requiresMatchingEquipment;
    public int equipmentRewardLevelMinimum;
    public int equipmentRewardLevelMaximum;
    public bool ignoreEquipmentSlotRequirement;
    public string[] camaraderieCardTags;
    public string[] fallbackResources;
    public string[] additionalResources;
  }
}
