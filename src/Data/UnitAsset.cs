/*
 * Describes one unit as a ScriptableObject whose only serialized content is five addressable
 * references, one each for UI, map, combat, camping and recruitment. Every other public field is
 * marked NonSerialized, so it holds null, zero or its initializer after loading. It is filled at
 * run time when a loaded sub-asset's CopyValuesTo writes its values onto this object. The nested
 * mapping structs are the entries that sub-assets keep in lists and index by ID, and
 * GetBestMatchPortrait reads the filled-in portrait fields.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using System;
using Peltetix.SRRW.UI;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using UnityEngine.Timeline;
namespace Peltetix.SRRW.Data {
    [CreateAssetMenu(fileName = "Unit", menuName = "SR/Unit Asset", order = 0)]
    public class UnitAsset : ScriptableObject {
        /// <summary>
        /// Each of these subclasses closes AssetReferenceT over one sub-asset type, so a field of
        /// that type can only point at, and only load, that kind of sub-asset; the guid constructor
        /// just forwards to the base.
        /// </summary>
        [Serializable]
        public class AssetReferenceUnitUISubAsset : AssetReferenceT<UnitUISubAsset> {
            public AssetReferenceUnitUISubAsset(string guid) : base(guid) { }
        }

        [Serializable]
        public class AssetReferenceUnitMapSubAsset : AssetReferenceT<UnitMapSubAsset> {
            public AssetReferenceUnitMapSubAsset(string guid) : base(guid) { }
        }

        [Serializable]
        public class AssetReferenceUnitCombatSubAsset : AssetReferenceT<UnitCombatSubAsset> {
            public AssetReferenceUnitCombatSubAsset(string guid) : base(guid) { }
        }

        [Serializable]
        public class AssetReferenceUnitCampingSubAsset : AssetReferenceT<UnitCampingSubAsset> {
            public AssetReferenceUnitCampingSubAsset(string guid) : base(guid) { }
        }

        [Serializable]
        public class AssetReferenceUnitRecruitmentSubAsset : AssetReferenceT<UnitRecruitmentSubAsset> {
            public AssetReferenceUnitRecruitmentSubAsset(string guid) : base(guid) { }
        }

        /// <summary>
        /// Runtime fields start here: NonSerialized keeps them out of the asset file, so code
        /// reading them before a sub-asset has been copied in sees empty values.
        /// </summary>
        [NonSerialized]
        public Sprite sprite;
        [NonSerialized]
        public Sprite spriteColorMap;

        [NonSerialized]
        public Sprite sprite96x96;
        [NonSerialized]
        public Sprite sprite96x96ColorMap;

        [NonSerialized]
        public Sprite sprite64x64;
        [NonSerialized]
        public Sprite sprite64x64ColorMap;

        [NonSerialized]
        public Sprite sprite32x32;
        [NonSerialized]
        public Sprite sprite32x32ColorMap;

        [NonSerialized]
        public int portraitOffsetX;
        [NonSerialized]
        public int portraitOffsetY;
        [NonSerialized]
        public int portraitScale;

        [NonSerialized]
        public Dictionary<string, EmotionAnimationMapping> emotionAnimationMapping;

        [NonSerialized]
        public SpriteAnimationAsset mapIdleSpriteAnimation;
        [NonSerialized]
        public SpriteAnimationAsset mapTravelSpriteAnimation;

        [NonSerialized]
        public SpriteAnimationAsset largeMapIdleSpriteAnimation;
        [NonSerialized]
        public SpriteAnimationAsset largeMapTravelSpriteAnimation;

        [NonSerialized]
        public Dictionary<string, AlternativeMapAnimationMapping> alternativeMapAnimationMapping;

        [NonSerialized]
        public SpriteAnimationAsset idleSpriteAnimation;

        [NonSerialized]
        public SpriteAnimationAsset executingSpriteAnimation;

        [NonSerialized]
        public SpriteAnimationAsset recoveringSpriteAnimation;

        [NonSerialized]
        public SpriteAnimationAsset defendingSpriteAnimation;

        [NonSerialized]
        public SpriteAnimationAsset recoveryToIdleAnimation;

        [NonSerialized]
        public SpriteAnimationAsset summonToIdleAnimation;

        [NonSerialized]
        public SpriteAnimationAsset hitBackSpriteAnimation;

        [NonSerialized]
        public SpriteAnimationAsset hitDownSpriteAnimation;

        [NonSerialized]
        public SpriteAnimationAsset deathAnimation;

        [NonSerialized]
        public TimelineAsset deathTimeline;

        [NonSerialized]
        public TimelineAsset summonTimeline;

        /// <summary>
        /// Assigned by reference in the combat sub-asset's CopyValuesTo, so this object and that
        /// sub-asset hold the same dictionary instances.
        /// </summary>
        [NonSerialized]
        public Dictionary<string, PowerAnimationMapping> powerAnimationMapping;
        [NonSerialized]
        public Dictionary<string, EffectAnimationMapping> effectAnimationMapping;

        [NonSerialized]
        public SpriteAnimationAsset campingIdleAnimation;
        [NonSerialized]
        public SpriteAnimationAsset campingOccasionalIdleAnimation;
        /// <summary>
        /// Initialized to 7 and 15 so they have values even before a camping sub-asset is copied
        /// in; a copy overwrites both pairs.
        /// </summary>
        [NonSerialized]
        public float switchToOccasionalIdleMin = 7f;
        [NonSerialized]
        public float switchToOccasionalIdleMax = 15f;

        [NonSerialized]
        public SpriteAnimationAsset campingIdleAnimationMissionSelect;
        [NonSerialized]
        public SpriteAnimationAsset campingOccasionalIdleAnimationMissionSelect;
        [NonSerialized]
        public float switchToOccasionalIdleMinMissionSelect = 7f;
        [NonSerialized]
        public float switchToOccasionalIdleMaxMissionSelect = 15f;

        [NonSerialized]
        public SpriteAnimationAsset recruitedStartIdle;
        [NonSerialized]
        public List<SpriteAnimationAsset> recruitedAnimationSequence;
        [NonSerialized]
        public SpriteAnimationAsset recruitedEndIdle;
        [NonSerialized]
        public Sprite recruitedBackground;
        [NonSerialized]
        public AudioClip recruitedAnimationSequenceAudioClip;

        /// <summary>
        /// The only serialized fields; the loader checks RuntimeKeyIsValid on each, so an unset
        /// reference leaves the matching runtime fields untouched.
        /// </summary>
        public AssetReferenceUnitUISubAsset ui;
        public AssetReferenceUnitMapSubAsset map;
        public AssetReferenceUnitCombatSubAsset combat;
        public AssetReferenceUnitCampingSubAsset camping;
        public AssetReferenceUnitRecruitmentSubAsset recruitment;

        /// <summary>
        /// Runs the full selection below and discards the color map.
        /// </summary>
        public Sprite GetBestMatchPortrait(float size) {
            Sprite sprite, colorMap;
            GetBestMatchPortrait(size, out sprite, out colorMap);
            return sprite;
        }

        /// <summary>
        /// Picks the smallest sized portrait whose bound covers size and is set, else falls back.
        /// Sprite and map come as a pair from one tier, but the map is not checked, so a set sprite
        /// may come with a null map. Example: size 50 with sprite64x64 set gives the 64 pair; with
        /// only sprite96x96 set it gives the 96 pair; size 200 skips every tier and uses the
        /// fallback.
        /// </summary>
        public void GetBestMatchPortrait(float size, out Sprite sprite, out Sprite colorMap) {
            sprite = null;
            colorMap = null;
            // Zero or negative sizes return both outputs null without trying the fallback.
            if(size <= 0) {
                return;
            }

            // Tiers are tried smallest first, so a size of 32 or less can still land on 64 or 96
            // when the smaller sprites are null.
            if(size <= 32 && this.sprite32x32 != null) {
                sprite = this.sprite32x32;
                colorMap = this.sprite32x32ColorMap;
            } else if(size <= 64 && this.sprite64x64 != null) {
                sprite = this.sprite64x64;
                colorMap = this.sprite64x64ColorMap;
            } else if(size <= 96 && this.sprite96x96 != null) {
                sprite = this.sprite96x96;
                colorMap = this.sprite96x96ColorMap;
            }

            // fallback
            if(sprite == null) {
                // Fallback prefers the unsized sprite, then goes largest to smallest, the reverse
                // of the tier order; if all four are null both outputs stay null. Example: size 40
                // with only sprite32x32 set fails every tier and ends on the 32 pair here.
                if(this.sprite != null) {
                    sprite = this.sprite;
                    colorMap = this.spriteColorMap;
                } else if(this.sprite96x96 != null) {
                    sprite = this.sprite96x96;
                    colorMap = this.sprite96x96ColorMap;
                } else if(this.sprite64x64 != null) {
                    sprite = this.sprite64x64;
                    colorMap = this.sprite64x64ColorMap;
                } else if(this.sprite32x32 != null) {
                    sprite = this.sprite32x32;
                    colorMap = this.sprite32x32ColorMap;
                }
            }
        }

        /// <summary>
        /// Entry types kept in sub-asset lists; each pairs a string ID or name with its animations,
        /// and the Header attributes only group fields in the inspector.
        /// </summary>
        [Serializable]
        public struct EmotionAnimationMapping {
            public string emotion;
            public SpriteAnimationAsset spriteAnimation;
        }

        [Serializable]
        public struct AlternativeMapAnimationMapping {
            public string name;
            public SpriteAnimationAsset mapIdleSpriteAnimation;
            public SpriteAnimationAsset mapTravelSpriteAnimation;
        }

        [Serializable]
        public struct PowerAnimationMapping {
            public string powerID;
            public SpriteAnimationAsset powerExecutingAnimation;
            public TimelineAsset powerTimeline;
        }

        [Serializable]
        public struct EffectAnimationMapping {
            public string effectID;
            public SpriteAnimationAsset effectStateAnimation;
            [Header("Transition Animations")]
            public SpriteAnimationAsset idleToEffectAnimation;
            public SpriteAnimationAsset effectToIdleAnimation;
            [Header("Hit Animations")]
            public SpriteAnimationAsset effectHitBackAnimation;
            public SpriteAnimationAsset effectHitDownAnimation;
            public SpriteAnimationAsset effectExecutingAnimation;
            public SpriteAnimationAsset effectRecoveringAnimation;
            public SpriteAnimationAsset effectDefendingAnimation;
            public SpriteAnimationAsset effectRecoveryToIdleAnimation;
            public TimelineAsset effectDeathTimeline;
        }
    }
}
