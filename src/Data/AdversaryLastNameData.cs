/*
 * Serializable last-name entry paired with a type string. OnAfterDeserialize gives it a fresh
 * random GUID id each time it is loaded.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [Serializable]
    public class AdversaryLastNameData : GameElementData, ISerializationCallbackReceiver
    {
        public string type;
        public string name;

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            id = Guid.NewGuid().ToString();
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }
    }
}
