/*
 * Switches the inherited sprite player between a looping idle sequence and a non-looping blast
 * sequence, and the blast also plays a sound when an audio controller exists. CurrentAnimation
 * tracks which sequence is running. Each Play method returns early if its sequence is already
 * current, and completion is reported through OnAnimationComplete before the state resets to None.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class TitleBackgroundAnimator : ImageSpriteAnimator
    {
        public enum Animation { None, Idle, Blast }

        [Header("Title Background Animator"), SerializeField] private Sprite[] idleAnimation = null;
        [SerializeField] private Sprite[] blastAnimation = null;

        [Header("Audio"), SerializeField] private AudioClip blastAudio = null;

        public Animation CurrentAnimation { get; private set; }

        public event Action<Animation> OnAnimationComplete = (a) => { };

        /// <summary>
        /// Set by Init, which each public entry point runs on first use so that CurrentAnimation
        /// begins at None.
        /// </summary>
        bool isInitialized = false;
        void Init()
        {
            CurrentAnimation = Animation.None;
            isInitialized = true;
        }

        public void PlayIdleAnimation()
        {
            if(!isInitialized) Init();
            // This guard keeps a repeated call from restarting the idle loop at its first frame.
            if(CurrentAnimation != Animation.Idle)
            {
                SetSprites(idleAnimation);
                isLooping = true;
                Play(0f, 0f);
                CurrentAnimation = Animation.Idle;
            }
        }

        public void PlayBlastAnimation()
        {
            if (!isInitialized) Init();
            if (CurrentAnimation != Animation.Blast)
            {
                SetSprites(blastAnimation);
                isLooping = false;
                Play(0f, 0f);
                CurrentAnimation = Animation.Blast;
                if(AudioController != null)
                {
                    AudioController.Play(blastAudio, 1f, false, AudioController.MixerGroup.UIDucking);
                }
            }
        }

        public override void Stop()
        {
            if (!isInitialized) Init();
            base.Stop();
            CurrentAnimation = Animation.None;
        }

        protected override void AnimationComplete()
        {
            base.AnimationComplete();
            // Listeners receive the animation that just finished. The reset afterwards lets the
            // next Play call for that same animation start again instead of being skipped by its
            // guard.
            OnAnimationComplete(CurrentAnimation);
            CurrentAnimation = Animation.None;
        }
    }
}
