/*
 * A Unity-serialized chatter line with a group, phrase and emotion. After deserialization it gets
 * a random GUID id and turns its flat tag/weight strings into a dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class HeroChatterData : GameElementData, ISerializationCallbackReceiver
  {
    public string group;
    public string phrase;
    public string emotion;
    public string[] personalityTagWeights;
    public Dictionary<string, int> PersonalityTagWeights { get; private set; }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
      // A fresh GUID is made on every deserialization, so the id differs from one load to the
      // next.
      id = Guid.NewGuid().ToString();
      PersonalityTagWeights = new Dictionary<string, int>();

      // Reads the array in pairs, tag then weight. For example, ["brave","3","shy","x","calm"]
      // gives brave=3, skips shy because "x" fails to parse, and ignores the unpaired calm. A
      // repeated tag keeps its last weight.
      for (int i = 1, count = personalityTagWeights.Length;
        i < count; i += 2)
      {
        string tagID = personalityTagWeights[i - 1];
        int tagWeight;

        if (int.TryParse(personalityTagWeights[i], out tagWeight))
        {
          PersonalityTagWeights[tagID] = tagWeight;
        }
      }
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize() { }
  }
}
