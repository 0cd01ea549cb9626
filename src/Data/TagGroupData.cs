/*
 * Holds a tag list and, once Unity has deserialized the record, a set copy of those tags for
 * membership checks. The set stays null until then.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class TagGroupData : GameElementData, ISerializationCallbackReceiver
  {
    public string[] tags;
    public HashSet<string> tagsHash { get; private set; }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
      tagsHash = new HashSet<string>(tags);
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
    }
  }
}
