/*
 * Pairs a minimum and maximum level with a list of effect ids.
 */
using System;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class ScaledEffectData : GameElementData
  {
    public int minimumLevel;
    public int maximumLevel;
    public string[] effects;
  }
}
