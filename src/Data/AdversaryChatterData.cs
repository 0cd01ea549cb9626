using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [Serializable]
    public class AdversaryChatterData : GameElementData, ISerializationCallbackReceiver
    {
        // What this chatter's group is.
        public string group;

        // The actual phrase, can have various replacement patterns like [PLACE], {SQUADNAME}, etc
        public string phrase;

        // a string array of "dialogue", weight, "dialogue", weight, etc
        public string[] personalityTagWeights;

        public string[] requiredSquadBehaviours;

        // Public, comes from the post processed personalityTagWeights
        public Dictionary<string, int> PersonalityTagWeights
        {
            get;
            private set;
        }

        // Public, comes from the post processed requiredSquadBehaviours
        public HashSet<string> RequiredSquadBehaviours
        {
            get;
            private set;
        }

        public void OnAfterDeserialize()
        {
            // Process Personality Tags
            id = Guid.NewGuid().ToString();

            PersonalityTagWeights = new Dictionary<string, int>();

            // Reads (tag, weight) pairs. For example, ["calm","3","angry","x","odd"] gives only
            // calm=3: a non-numeric weight is skipped, a trailing unpaired tag is ignored, and a
            // repeated tag keeps its last weight.
            for (int i = 1, l = personalityTagWeights.Length; i < l; i += 2)
            {
                string tag = personalityTagWeights[i - 1];

                int weight;
                if (int.TryParse(personalityTagWeights[i], out weight))
                {
                    PersonalityTagWeights[tag] = weight;
                }
            }

            RequiredSquadBehaviours = new HashSet<string>(requiredSquadBehaviours);
        }

        public void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// An empty requirement set accepts any behaviour, including null. Otherwise the
        /// behaviour's id must be in the set.
        /// </summary>
        public bool IsRequiredSquadBehaviour(MapSquadBehaviourData behaviour)
        {
            if(RequiredSquadBehaviours.Count == 0)
            {
                return true;
            }

            if(behaviour == null)
            {
                return false;
            }

            return RequiredSquadBehaviours.Contains(behaviour.id);
        }
    }
}
