/*
 * Animates a post-process volume's weight along a fade-in curve from each enable, or along a
 * fade-out curve after FadeOutAndStop, then stops and raises OnStopped. Each frame adds deltaTime
 * and evaluates the active curve at the normalized time currentTime / duration; for example, with
 * a 2 s fade-out, at 0.5 s the curve is read at 0.25. Once the time reaches the duration, Stop
 * sets IsStopped and Update does nothing further.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Peltetix.SRRW.UI
{
    public class PostProcessWeightAnimator : MonoBehaviour
    {
        [Header("Fade In")]
        [SerializeField]
        private float animationTime = 1f;
        [SerializeField]
        private AnimationCurve animationCurve = AnimationCurve.Constant(0, 1, 1);

        [Header("Fade Out")]
        [SerializeField]
        private float fadeOutAnimationTime = 1f;
        [SerializeField]
        private AnimationCurve fadeOutAnimationCurve = AnimationCurve.Linear(0, 1, 1, 0);

        [SerializeField]
        private PostProcessVolume volume;

        public event Action OnStopped = () => { };

        public bool IsStopped { get; private set; }

        private float currentTime;

        private bool isFadingOut;

        private void OnEnable()
        {
            this.SetStartingState();
        }

        private void Update()
        {
            if (this.IsStopped) return;

            this.currentTime += Time.deltaTime;

            if (this.volume != null)
            {
                if (this.isFadingOut)
                {
                    this.volume.weight = this.fadeOutAnimationCurve.Evaluate(this.currentTime / this.fadeOutAnimationTime);
                    if (this.currentTime >= this.fadeOutAnimationTime)
                    {
                        this.Stop();
                    }
                }
                else
                {
                    this.volume.weight = this.animationCurve.Evaluate(this.currentTime / this.animationTime);
                    if (this.currentTime >= this.animationTime)
                    {
                        this.Stop();
                    }
                }
            }
        }

        public void SetStartingState()
        {
            // A non-positive duration is replaced with 1 so the normalized time does not divide by
            // zero.
            if (this.animationTime <= 0f)
            {
                this.animationTime = 1f;
            }

            this.currentTime = 0f;
            this.volume.weight = this.animationCurve.Evaluate(0f);

            this.isFadingOut = false;
            this.IsStopped = false;
        }

        /// <summary>
        /// Restarting the clock at zero switches Update to the fade-out curve, even from a stopped
        /// state.
        /// </summary>
        public void FadeOutAndStop()
        {
            this.isFadingOut = true;
            this.IsStopped = false;

            this.currentTime = 0f;
        }

        public void Stop()
        {
            this.IsStopped = true;

            this.OnStopped();
        }
    }
}
