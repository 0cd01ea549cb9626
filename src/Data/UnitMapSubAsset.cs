/*
 * Holds a unit's map animation assets apart from the main unit asset and copies them onto a
 * UnitAsset through CopyValuesTo. After Unity deserializes this asset, the alternative animation
 * list is indexed by name into a dictionary, and CopyValuesTo hands over that same dictionary
 * object.
 */
using System.Collections.Generic;
using UnityEngine;
using static Peltetix.SRRW.Data.UnitAsset;

namespace Peltetix.SRRW.Data {
    public class UnitMapSubAsset : ScriptableObject, ISerializationCallbackReceiver {

        [Header("Map Animations")]
        public SpriteAnimationAsset mapIdleSpriteAnimation;
        public SpriteAnimationAsset mapTravelSpriteAnimation;

        [Header("Large Map Animations")]
        public SpriteAnimationAsset largeMapIdleSpriteAnimation;
        public SpriteAnimationAsset largeMapTravelSpriteAnimation;

        [Header("Alternative Map Animations")]
        public List<AlternativeMapAnimationMapping> alternativeMapAnimations = new List<AlternativeMapAnimationMapping>();

        /// <summary>
        /// Unity does not serialize dictionaries, so this is rebuilt from alternativeMapAnimations
        /// on every load.
        /// </summary>
        public Dictionary<string, AlternativeMapAnimationMapping> alternativeMapAnimationMapping;

        public void CopyValuesTo(UnitAsset unitAsset) {

            unitAsset.mapIdleSpriteAnimation = mapIdleSpriteAnimation;
            unitAsset.mapTravelSpriteAnimation = mapTravelSpriteAnimation;
            unitAsset.largeMapIdleSpriteAnimation = largeMapIdleSpriteAnimation;
            unitAsset.largeMapTravelSpriteAnimation = largeMapTravelSpriteAnimation;
            // This copies the reference, not the contents, so both assets share one dictionary and
            // a change through either one shows in both.
            unitAsset.alternativeMapAnimationMapping = alternativeMapAnimationMapping;
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize() {
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize() {
            alternativeMapAnimationMapping = new Dictionary<string, AlternativeMapAnimationMapping>();
            for(int i = 0, l = alternativeMapAnimations.Count; i < l; i++) {
                // Indexer assignment overwrites a repeated name without error: entries named "x"
                // at indices 0 and 2 leave the one at index 2.
                alternativeMapAnimationMapping[alternativeMapAnimations[i].name] = alternativeMapAnimations[i];
            }
        }
    }
}
