/*
 * Describes one reward as resource, unit and equipment id lists plus an optional unlock. After
 * deserialization the unlock type string is turned into an enum.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class RewardData : GameElementData, ISerializationCallbackReceiver
  {
    public string[] resources;
    public string[] units;
    public string[] equipment;
    public string unlockType;
    public string[] unlockIDs;
    public bool hideFromUI;

    public bool HasUnlockType { get; private set; }
    public SRRWGame.UnlockType UnlockType { get; private set; }

    public void OnAfterDeserialize()
    {
      // Check HasUnlockType before reading UnlockType. The enum is assigned even when the string
      // is empty, using ToEnum with MetaPurchasedUnlocks as its second argument.
      HasUnlockType = !string.IsNullOrEmpty(unlockType);
      UnlockType = unlockType.ToEnum(SRRWGame.UnlockType.MetaPurchasedUnlocks);
    }

    public void OnBeforeSerialize()
    {
    }
  }
}
