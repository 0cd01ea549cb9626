/*
 * Serializable adversary progression step: a hierarchy stage and tags for generating traits.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [Serializable]
    public class AdversaryProgressionData : GameElementData
    {
        public int hierarchyStage;
        public string[] generateAdversaryTraitsByTag;
    }
}
