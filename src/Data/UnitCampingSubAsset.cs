/*
 * Holds a unit's camping animations in two sets, one for camping and one for mission select, each
 * with an idle, an occasional idle and a min and max switch time, and copies them onto a
 * UnitAsset's matching runtime fields.
 */
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.UI;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.Data {
    public class UnitCampingSubAsset : ScriptableObject {

        [Header("Camping Animations")]
        public SpriteAnimationAsset campingIdleAnimation;
        public SpriteAnimationAsset campingOccasionalIdleAnimation;
        public float switchToOccasionalIdleMin = 7f;
        public float switchToOccasionalIdleMax = 15f;

        [Space(8f)]
        public SpriteAnimationAsset campingIdleAnimationMissionSelect;
        public SpriteAnimationAsset campingOccasionalIdleAnimationMissionSelect;
        public float switchToOccasionalIdleMinMissionSelect = 7f;
        public float switchToOccasionalIdleMaxMissionSelect = 15f;

        /// <summary>
        /// Overwrites all eight runtime fields, null animations included, so the unit asset's
        /// camping values come wholly from the last sub-asset copied rather than being merged.
        /// </summary>
        public void CopyValuesTo(UnitAsset unitAsset) {

            unitAsset.campingIdleAnimation = campingIdleAnimation;
            unitAsset.campingOccasionalIdleAnimation = campingOccasionalIdleAnimation;
            unitAsset.switchToOccasionalIdleMin = switchToOccasionalIdleMin;
            unitAsset.switchToOccasionalIdleMax = switchToOccasionalIdleMax;

            unitAsset.campingIdleAnimationMissionSelect = campingIdleAnimationMissionSelect;
            unitAsset.campingOccasionalIdleAnimationMissionSelect = campingOccasionalIdleAnimationMissionSelect;
            unitAsset.switchToOccasionalIdleMinMissionSelect = switchToOccasionalIdleMinMissionSelect;
            unitAsset.switchToOccasionalIdleMaxMissionSelect = switchToOccasionalIdleMaxMissionSelect;
        }
    }
}
