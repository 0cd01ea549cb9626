/*
 * A Unity-serialized badge entry holding a name and personality tags.
 */
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class HeroBadgeData : GameElementData
  {
    public string name;
    public string[] personalityTags;
  }
}
