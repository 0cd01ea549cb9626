/*
 * Holds a unit's portrait sprites at several sizes, each with its color map, along with portrait
 * placement values and emotion animations. CopyValuesTo copies all of them onto a UnitAsset. After
 * Unity deserializes this asset, the emotion list is indexed by each entry's emotion name, and
 * that dictionary is passed to the UnitAsset as a shared object, not a copy.
 */
using System.Collections.Generic;
using UnityEngine;
using static Peltetix.SRRW.Data.UnitAsset;

namespace Peltetix.SRRW.Data {
    public class UnitUISubAsset : ScriptableObject, ISerializationCallbackReceiver {

        [Header("Portraits")]
        public Sprite sprite;
        public Sprite spriteColorMap;
        public Sprite sprite96x96;
        public Sprite sprite96x96ColorMap;
        public Sprite sprite64x64;
        public Sprite sprite64x64ColorMap;
        public Sprite sprite32x32;
        public Sprite sprite32x32ColorMap;

        [Header("Portrait Placement")]
        public int portraitOffsetX;
        public int portraitOffsetY;
        public int portraitScale;

        [Header("Emotions")]
        public List<EmotionAnimationMapping> emotionAnimations = new List<EmotionAnimationMapping>();

        /// <summary>
        /// Unity does not serialize dictionaries, so this is rebuilt from emotionAnimations on each
        /// load and is null until then.
        /// </summary>
        public Dictionary<string, EmotionAnimationMapping> emotionAnimationMapping;

        public void CopyValuesTo(UnitAsset unitAsset) {

            unitAsset.sprite = sprite;
            unitAsset.spriteColorMap = spriteColorMap;
            unitAsset.sprite96x96 = sprite96x96;
            unitAsset.sprite96x96ColorMap = sprite96x96ColorMap;
            unitAsset.sprite64x64 = sprite64x64;
            unitAsset.sprite64x64ColorMap = sprite64x64ColorMap;
            unitAsset.sprite32x32 = sprite32x32;
            unitAsset.sprite32x32ColorMap = sprite32x32ColorMap;

            unitAsset.portraitOffsetX = portraitOffsetX;
            unitAsset.portraitOffsetY = portraitOffsetY;
            unitAsset.portraitScale = portraitScale;

            // This shares the same dictionary object, so changes made through the UnitAsset also
            // change this asset's mapping.
            unitAsset.emotionAnimationMapping = emotionAnimationMapping;
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize() {
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize() {
            emotionAnimationMapping = new Dictionary<string, EmotionAnimationMapping>();
            for(int i = 0, l = emotionAnimations.Count; i < l; i++) {
                // A repeated emotion name overwrites the earlier entry without error, so only the
                // last mapping for each emotion survives.
                emotionAnimationMapping[emotionAnimations[i].emotion] = emotionAnimations[i];
            }
        }
    }
}
