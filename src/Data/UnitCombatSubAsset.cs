/*
 * Holds a unit's combat state, hit, death and summon animations and timelines, plus lists of
 * per-power and per-effect animation entries, and hands them to a UnitAsset through CopyValuesTo.
 * Unity serializes the lists but not dictionaries, so OnAfterDeserialize rebuilds two ID-keyed
 * dictionaries from the lists after each load, and those dictionaries are what get copied.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using UnityEngine.Timeline;
using UnityEngine.UI;
using static Peltetix.SRRW.Data.UnitAsset;

namespace Peltetix.SRRW.Data {
    public class UnitCombatSubAsset : ScriptableObject, ISerializationCallbackReceiver {
        [Header("State Animations")]
        public SpriteAnimationAsset idleSpriteAnimation;

        public SpriteAnimationAsset executingSpriteAnimation;

        public SpriteAnimationAsset recoveringSpriteAnimation;

        public SpriteAnimationAsset defendingSpriteAnimation;

        [Header("Transition Animations")]
        public SpriteAnimationAsset recoveryToIdleAnimation;

        public SpriteAnimationAsset summonToIdleAnimation;

        [Header("Hit Animations")]
        public SpriteAnimationAsset hitBackSpriteAnimation;

        public SpriteAnimationAsset hitDownSpriteAnimation;

        [Header("Death Animations")]
        public SpriteAnimationAsset deathAnimation;

        public TimelineAsset deathTimeline;

        [Header("Summon Animations")]
        public TimelineAsset summonTimeline;

        /// <summary>
        /// Inspector-edited source lists; lookups use the dictionaries below, which match these
        /// lists only as of the last deserialization.
        /// </summary>
        [Header("Custom Animations")]
        public List<PowerAnimationMapping> powerAnimations = new List<PowerAnimationMapping>();

        public List<EffectAnimationMapping> effectAnimations = new List<EffectAnimationMapping>();

        /// <summary>
        /// Not serialized by Unity; null until OnAfterDeserialize has run.
        /// </summary>
        public Dictionary<string, PowerAnimationMapping> powerAnimationMapping;
        public Dictionary<string, EffectAnimationMapping> effectAnimationMapping;

        /// <summary>
        /// The dictionaries are assigned by reference, so the unit asset and this sub-asset share
        /// them.
        /// </summary>
        public void CopyValuesTo(UnitAsset unitAsset) {

            unitAsset.idleSpriteAnimation = idleSpriteAnimation;
            unitAsset.executingSpriteAnimation = executingSpriteAnimation;
            unitAsset.recoveringSpriteAnimation = recoveringSpriteAnimation;
            unitAsset.defendingSpriteAnimation = defendingSpriteAnimation;
            unitAsset.recoveryToIdleAnimation = recoveryToIdleAnimation;
            unitAsset.summonToIdleAnimation = summonToIdleAnimation;
            unitAsset.hitBackSpriteAnimation = hitBackSpriteAnimation;
            unitAsset.hitDownSpriteAnimation = hitDownSpriteAnimation;
            unitAsset.deathAnimation = deathAnimation;
            unitAsset.deathTimeline = deathTimeline;
            unitAsset.summonTimeline = summonTimeline;

            unitAsset.powerAnimationMapping = powerAnimationMapping;
            unitAsset.effectAnimationMapping = effectAnimationMapping;
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize() {
            
        }

        /// <summary>
        /// Indexer assignment lets a repeated ID keep the last entry: two entries with powerID x at
        /// positions 0 and 2 leave the one at 2. Building fresh dictionaries each time drops IDs
        /// removed from the lists.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize() {

            powerAnimationMapping = new Dictionary<string, PowerAnimationMapping>();
            for(int i = 0, l = powerAnimations.Count; i < l; i++) {
                powerAnimationMapping[powerAnimations[i].powerID] = powerAnimations[i];
            }

            effectAnimationMapping = new Dictionary<string, EffectAnimationMapping>();
            for(int i = 0, l = effectAnimations.Count; i < l; i++) {
                effectAnimationMapping[effectAnimations[i].effectID] = effectAnimations[i];
            }

        }
    }
}
