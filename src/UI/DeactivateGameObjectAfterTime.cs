using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Attach this behaviour to your GameObject if you want the GameObject
    /// to be deactivated (not destroyed!) after a set amount of time has
    /// elapsed.
    /// 
    /// This is especially useful if you've instantiated a GameObject in
    /// another script - you could attach this to the instantiated GameObject
    /// to deactivate it on its own, rather than doing it in the script.
    /// 
    /// Encapsulating this functionality in a behaviour also allows for any
    /// object to simply have a DeactivateGameObjectAfterTime attached and
    /// have it clean itself up, instead of relying on a centralized updating
    /// mechanism that loops through potentially hundreds or even thousands of
    /// objects in cases like particle systems.
    ///
    /// This can also be specified via code by calling `StartDeactivateTimer()`.
    /// 
    /// The deactivation also supports specific code for specific Unity Components,
    /// such as ParticleSystems and AudioSources. This is because simply disabling
    /// the ParticleSystem at its Emission duration will cause it to visually disappear
    /// immediately, which is typically not desireable behaviour if the Particle Particle
    /// has a large Start Lifetime. Similarly, disabling an AudioSource will simply
    /// cut off the sound.
    /// </summary>
    public class DeactivateGameObjectAfterTime : MonoBehaviour
    {
        [Header("Timer")]
        [SerializeField]
        private bool startTimerOnEnable;

        [SerializeField]
        private float deactivateAfterTime;

        [Header("Particle System")]
        [SerializeField]
        private ParticleSystem particleSystem;

        /// <summary>
        /// Clamped to 0..60 s when applied.
        /// </summary>
        [SerializeField]
        private float particleSystemStopEmissionDelay = 10.0f;

        [Header("Audio")]
        [SerializeField]
        private AudioSource audioSource;

        [SerializeField]
        private float audioFadeOutDelay = 1.0f;

        /// <summary>
        /// Curve time is seconds since the fade began; its value multiplies the starting volume.
        /// The default fades 1 to 0 over one second.
        /// </summary>
        [SerializeField]
        private AnimationCurve audioFadeOutCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);

        //
        // Private fields
        //

        private bool isDestroyed;



        private float timerStart;
        private bool doDeactivateOnTimerComplete;



        private ParticleSystem cachedParticleSystem;

        private bool doDeactivateOnParticleSystemComplete;

        private float stopEmissionStartTime;
        private float stopEmissionAfterTime;
        #region AudioSource Fields

        private AudioSource cachedAudioSource;

        private AnimationCurve cachedAudioFadeOutCurve;

        private bool doDeactivateOnAudioComplete;

        private float audioFadeTimerStartTime;
        private float audioStartFadeOutDelay;
        private float audioLastKeyframeTime;
        private bool audioIsFadingOut;
        private float audioFadeStartTime;
        private float audioStartingVolume;

        #endregion // AudioSource Fields



        /// <summary>
        /// Every enable re-arms the configured checks, so a reused object restarts its timers. A
        /// negative time becomes 0, deactivating on the first Update.
        /// </summary>
        private void OnEnable()
        {
            if (this.deactivateAfterTime < 0.0f)
            {
                this.deactivateAfterTime = 0.0f;
            }

            if (this.startTimerOnEnable)
            {
                StartDeactivateTimer();
            }

            if (this.particleSystem != null)
            {
                // The timer, particle and audio checks run independently; the first to finish
                // deactivates the object.
                DeactivateOnParticleSystemComplete(this.particleSystem, this.particleSystemStopEmissionDelay);
            }

            if (this.audioSource != null)
            {
                DeactivateOnAudioSourcePlayingComplete(this.audioSource, this.audioFadeOutDelay, this.audioFadeOutCurve);
            }
        }

        private void Update()
        {
            UpdateDeactivateOnTimer();

            UpdateDeactivateOnParticleSystem();

            UpdateDeactivateOnAudio();
        }

        private void OnDestroy()
        {
            this.isDestroyed = true;
        }

        /// <summary>
        /// Restarts from now. Time.time is scaled time, so the timer halts while timeScale is 0.
        /// </summary>
        public void StartDeactivateTimer()
        {
            this.timerStart = Time.time;
            this.doDeactivateOnTimerComplete = true;
        }

        public void StartDeactivateTimer(float time)
        {
            if (time < 0.0f)
            {
                time = 0.0f;
            }

            this.deactivateAfterTime = time;
            StartDeactivateTimer();
        }

        /// <summary>
        /// Stops only the timer; particle and audio checks keep running.
        /// </summary>
        public void StopDeactivateTimer()
        {
            this.doDeactivateOnTimerComplete = false;
        }

        public void DeactivateOnParticleSystemComplete(ParticleSystem ps, float stopEmissionAfterTime)
        {
            // For example, 90 becomes 60.
            stopEmissionAfterTime = Mathf.Clamp(stopEmissionAfterTime, 0.0f, 60.0f);

            this.cachedParticleSystem = ps;

            this.stopEmissionAfterTime = stopEmissionAfterTime;
            this.stopEmissionStartTime = Time.time;


            // A null system leaves this check off.
            this.doDeactivateOnParticleSystemComplete = this.cachedParticleSystem != null;
        }

        public void DeactivateOnAudioSourcePlayingComplete(AudioSource audioSource, float startFadeOutDelay, AnimationCurve fadeOutCurve)
        {
            startFadeOutDelay = Mathf.Clamp(startFadeOutDelay, 0.0f, 60.0f);

            // A source faded part-way gets its volume back before being replaced.
            if (this.audioIsFadingOut && this.cachedAudioSource != null)
            {
                this.cachedAudioSource.volume = this.audioStartingVolume;
            }
            this.audioIsFadingOut = false;

            this.cachedAudioSource = audioSource;
            this.cachedAudioFadeOutCurve = fadeOutCurve;

            this.audioStartFadeOutDelay = startFadeOutDelay;
            this.audioFadeTimerStartTime = Time.time;

            // The fade ends at the curve's last key; an empty curve ends it one frame after it
            // starts.
            this.audioLastKeyframeTime = this.cachedAudioFadeOutCurve.length > 0
                ? this.cachedAudioFadeOutCurve[this.cachedAudioFadeOutCurve.length - 1].time
                : 0.0f;
            // Kept at float.MaxValue until fading begins so the end-of-fade test below cannot pass
            // early.
            this.audioFadeStartTime = float.MaxValue;

            // audioSource must not be null here: its volume is read before the null test.
            this.audioStartingVolume = audioSource.volume;

            this.doDeactivateOnAudioComplete = this.cachedAudioSource != null;
        }

        private void UpdateDeactivateOnTimer()
        {
            if (this.isDestroyed)
            {
                return;
            }

            // Example: a 2 s timer started at 10 s deactivates on the first frame at 12 s or
            // later.
            if (this.doDeactivateOnTimerComplete && (Time.time - this.timerStart) >= this.deactivateAfterTime)
            {
                this.gameObject.SetActive(false);
            }
        }

        private void UpdateDeactivateOnParticleSystem()
        {
            if (this.isDestroyed)
            {
                return;
            }

            if (this.doDeactivateOnParticleSystemComplete && this.cachedParticleSystem != null)
            {
                // Emission stops after the delay, children included, but live particles finish
                // their lifetime; the object deactivates only once none remain, which may come
                // before the delay.
                if ((Time.time - this.stopEmissionStartTime) >= this.stopEmissionAfterTime && this.cachedParticleSystem.isEmitting)
                {
                    this.cachedParticleSystem.Stop(true);
                }

                if (!this.cachedParticleSystem.IsAlive(true))
                {
                    this.gameObject.SetActive(false);
                }
            }
        }

        private void UpdateDeactivateOnAudio()
        {
            if (this.isDestroyed)
            {
                return;
            }

            if (this.doDeactivateOnAudioComplete && this.cachedAudioSource != null)
            {
                if ((Time.time - this.audioFadeTimerStartTime) >= this.audioStartFadeOutDelay && !this.audioIsFadingOut)
                {
                    this.audioIsFadingOut = true;
                    this.audioFadeStartTime = Time.time;
                }

                if (this.audioIsFadingOut)
                {
                    // Example: starting volume 0.8 and a curve value of 0.5 give 0.4.
                    this.cachedAudioSource.volume = this.audioStartingVolume * this.cachedAudioFadeOutCurve.Evaluate(Time.time - this.audioFadeStartTime);
                }

                // A source that stops on its own, or was never playing, deactivates at once rather
                // than waiting for the fade.
                if (!this.cachedAudioSource.isPlaying || (Time.time - this.audioFadeStartTime) > this.audioLastKeyframeTime)
                {
                    this.gameObject.SetActive(false);
                }
            }
        }
    }
}
