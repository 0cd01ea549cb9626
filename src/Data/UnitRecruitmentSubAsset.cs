/*
 * Holds a unit's recruitment scene assets: start idle, an ordered animation sequence, end idle,
 * background and audio. CopyValuesTo copies all of them onto a UnitAsset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data {
    public class UnitRecruitmentSubAsset : ScriptableObject {

        [Header("Recruitment Animations")]
        public SpriteAnimationAsset recruitedStartIdle;
        public List<SpriteAnimationAsset> recruitedAnimationSequence = new List<SpriteAnimationAsset>();
        public SpriteAnimationAsset recruitedEndIdle;
        public Sprite recruitedBackground;
        public AudioClip recruitedAnimationSequenceAudioClip;

        public void CopyValuesTo(UnitAsset unitAsset) {

            unitAsset.recruitedStartIdle = recruitedStartIdle;
            // The list is assigned by reference, so both assets share one sequence and an edit
            // through either one is seen by both.
            unitAsset.recruitedAnimationSequence = recruitedAnimationSequence;
            unitAsset.recruitedEndIdle = recruitedEndIdle;
            unitAsset.recruitedBackground = recruitedBackground;
            unitAsset.recruitedAnimationSequenceAudioClip = recruitedAnimationSequenceAudioClip;
        }
    }
}
