/*
 * Plays frames from a sprite animation asset on the timeline unit during a clip. Each update shows
 * the unit and picks a frame index from clip time, either looping at the asset's fps or stretched
 * once across the clip. Start can flip the sprite. Finish can unflip it, hide the unit, return it
 * to idle and mark it dead, in that order, and reset shows the unit and returns it to idle.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackClipType(typeof(UnitSpriteAnimation))]
    [TrackColor(1f, 1f, 0f)]
    public class UnitSpriteAnimationTrack : CombatAnimationTrack<UnitSpriteAnimationTrackBehaviour, UnitSpriteAnimationBehaviour>
    {
    }


    [Serializable]
    public class UnitSpriteAnimationBehaviour : CombatAnimationClipBehaviour
    {
        public Data.SpriteAnimationAsset unitSpriteAnimationAsset;
        /// <summary>
        /// startFrame and endFrame are 1-based and inclusive; 0 selects the asset's first and last
        /// frame respectively.
        /// </summary>
        public int startFrame;
        public int endFrame;
        public bool looping;
        public bool flipSprite;
        public bool hideOnEnd;
        public bool setToDead;
        public bool backToIdle = true;
    }

    public class UnitSpriteAnimation : CombatAnimationClip<UnitSpriteAnimationBehaviour>
    {
    }

    public class UnitSpriteAnimationTrackBehaviour : CombatAnimationTrackBehaviour<UnitSpriteAnimationBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<UnitSpriteAnimationBehaviour> clip, UnitSpriteAnimationBehaviour behaviour)
        {
            if (behaviour.flipSprite)
            {
                powerAnimation.SetTimelineUnitFlipped(true);
            }

            powerAnimation.ToggleTimelineUnit(true);
        }

        protected override void OnClipFinished(ScriptPlayable<UnitSpriteAnimationBehaviour> clip, UnitSpriteAnimationBehaviour behaviour)
        {
            if (behaviour.flipSprite)
            {
                powerAnimation.SetTimelineUnitFlipped(false);
            }

            if (behaviour.hideOnEnd)
            {
                powerAnimation.ToggleTimelineUnit(false);
            }

            if (behaviour.backToIdle)
            {
                powerAnimation.ReturnTimelineToIdle();
            }

            if(behaviour.setToDead)
            {
                powerAnimation.SetTimelineUnitDead();
            }
        }

        protected override void OnClipUpdate(ScriptPlayable<UnitSpriteAnimationBehaviour> clip, UnitSpriteAnimationBehaviour behaviour)
        {
            powerAnimation.ToggleTimelineUnit(true);

            double length = clip.GetDuration();

            // Find the actual animation length.
            int animationCount = behaviour.startFrame > 0 ? behaviour.startFrame : 1;
            // Frame count of the chosen range: with startFrame 3 and endFrame 6, this is 6 - 3 + 1
            // = 4.
            int startOffset = (behaviour.endFrame > 0 ? behaviour.endFrame : behaviour.unitSpriteAnimationAsset.frames.Count) - animationCount + 1;

            float animationLength = startOffset / behaviour.unitSpriteAnimationAsset.fps;
            double time = clip.GetTime();

            int animationIndex = 0;

            if (behaviour.looping)
            {
                // Looping runs at the asset's fps and wraps within the range: 4 frames at fps 4
                // last 1 s, so at 1.5 s this gives 6 % 4 = 2 and index 2 + 3 - 1 = 4, the fifth
                // frame.
                animationIndex = (int)Math.Floor(((time / animationLength * startOffset) % startOffset)) + animationCount - 1;
            }
            else
            {
                // Non-looping stretches the range over the clip duration: 0.5 s into a 1 s clip
                // with 4 frames starting at frame 3 gives 2, then index 4.
                animationIndex = (int)Math.Floor(((time / length) * startOffset)) + animationCount - 1;
            }

            // An index past the asset's last frame falls back to frame 0.
            if (animationIndex >= behaviour.unitSpriteAnimationAsset.frames.Count)
            {
                animationIndex = 0;
            }

            powerAnimation.SetTimelineUnitFrame(behaviour.unitSpriteAnimationAsset, animationIndex);
        }

        protected override void OnClipReset(ScriptPlayable<UnitSpriteAnimationBehaviour> clip, UnitSpriteAnimationBehaviour behaviour)
        {
            powerAnimation.ToggleTimelineUnit(true);
            powerAnimation.ReturnTimelineToIdle();
        }
    }
}
