/*
 * Holds an adversary badge's tags, traits and modifier values as loaded from serialized data, and
 * builds a set of its UI tags after each deserialization.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [Serializable]
    public class AdversaryBadgeData : GameElementData, ISerializationCallbackReceiver
    {
        public string name;
        public string[] personalityTags;
        public string[] uiTags;
        public string[] unitTraits;
        public string[] squadTraits;
        public int modHierarchyValue;
        public int modRetreatThreshold;
        public int resurrectionValue;
        public string chatter;

        /// <summary>
        /// Filled by OnAfterDeserialize from uiTags, or left empty when uiTags is null, for quick
        /// membership tests; duplicate tags collapse.
        /// </summary>
        public HashSet<string> uiTagsHash;

        public void OnBeforeSerialize()
        {

        }

        public void OnAfterDeserialize()
        {
            uiTagsHash = new HashSet<string>(uiTags ?? new string[0]);
        }
    }
}
