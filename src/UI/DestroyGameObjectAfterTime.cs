/*
 * Hands its own GameObject to Tools.SafeDestroy once any armed condition is met: a timer runs out,
 * a watched particle system has no live particles left, or a watched audio source stops playing or
 * finishes its fade-out. Awake arms whichever conditions the inspector sets up, and the public
 * methods can arm or re-arm them at runtime. Each Update checks the three conditions in turn,
 * timer first. Each check is skipped once OnDestroy has set isDestroyed. The particle path stops
 * emission after a delay and waits for particles to die. The audio path waits a delay, then lowers
 * the volume along a curve.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{

    public class DestroyGameObjectAfterTime : MonoBehaviour
    {
        #region Timer 
        [Header ( "Timer" )]
        [SerializeField] private bool  startTimerOnAwake;
        /// <summary>
        /// Seconds from StartDestroyTimer until destruction is requested. Negative values are
        /// raised to 0 in Awake and in StartDestroyTimer(float).
        /// </summary>
        [SerializeField] private float destroyAfterTime;
        #endregion

        #region Particle System 
        [Header ( "Particle System" )]
        [SerializeField] private ParticleSystem particleSystem;

        /// <summary>
        /// Seconds before emission is stopped. It is clamped to 0–60 when armed, so 90 becomes 60.
        /// </summary>
        [SerializeField] private float particleSystemStopEmissionDelay = 10;
        #endregion

        #region Audio & Fade Out 
        [Header ( "Audio" )]
        [SerializeField] private AudioSource      audioSource;
        [SerializeField] private float            audioFadeOutDelay = 1f;
        /// <summary>
        /// Evaluated with the seconds since the fade began, and the result multiplies the starting
        /// volume. The default goes from 1 at 0s to 0 at 1s.
        /// </summary>
        [SerializeField] private AnimationCurve   audioFadeOutCurve = AnimationCurve.EaseInOut ( 0 , 1 , 1 , 0 );

        #endregion
        #region Internal Vars 
        /// <summary>
        /// Set by OnDestroy so the per-frame checks stop working once the object is being torn
        /// down.
        /// </summary>
        private bool isDestroyed;

        private float timerStart;
        private bool  doDestroyOnTimerComplete;
        
        private ParticleSystem cachedParticleSystem;
        private bool           doDestroyOnParticleSystemComplete;

        private float stopEmissionStartTime;
        private float stopEmissionAfterTime;

        private AudioSource    cachedAudioSource;
        private AnimationCurve cachedAudioFadeOutCurve;
        private bool           doDestroyOnAudioComplete;

        private float audioFadeTimerStartTime;
        private float audioStartFadeOutDelay;
        /// <summary>
        /// Time of the curve's last key, or 0 for an empty curve. Destruction is requested once the
        /// fade has run longer than this.
        /// </summary>
        private float audioLastKeyframeTime;
        private bool  audioIsFadingOut;
        /// <summary>
        /// Holds float.MaxValue until the fade starts. Time.time minus it is then hugely negative,
        /// so the end-of-curve test cannot fire early.
        /// </summary>
        private float audioFadeStartTime;
        /// <summary>
        /// Volume read when audio tracking is armed; all fade output is a fraction of this.
        /// </summary>
        private float audioStartingVolume;
        #endregion
        #region Runtime 
        /// <summary>
        /// The timer is clamped before StartDestroyTimer, so an inspector value below zero cannot
        /// produce a deadline in the past.
        /// </summary>
        private void Awake () {

            if ( destroyAfterTime < 0 ) {
                destroyAfterTime = 0;
            }
            if ( startTimerOnAwake ) {
                StartDestroyTimer ();
            }

            if ( particleSystem != null ) {
                DestroyOnParticleSystemComplete ( particleSystem , particleSystemStopEmissionDelay );
            }

            if ( audioSource != null ) {
                DestroyOnAudioSourcePlayingComplete ( audioSource , audioFadeOutDelay , audioFadeOutCurve );
            }

        }


        private void Update () {
            UpdateDestroyOnTimer ();
            UpdateDestroyOnParticleSystem ();
            UpdateDestroyOnAudio ();
        }

        private void OnDestroy () {
            isDestroyed = true;
        }

        #endregion
        #region Public Interface 
        /// <summary>
        /// Restarts the countdown from the current time using the stored destroyAfterTime. Calling
        /// it again pushes the deadline back.
        /// </summary>
        public void StartDestroyTimer () {
            timerStart                  = Time.time;
            doDestroyOnTimerComplete    = true;
        }

        /// <summary>
        /// Example: StartDestroyTimer(2) at Time.time 10 requests destruction on the first Update
        /// where Time.time is at least 12.
        /// </summary>
        public void StartDestroyTimer ( float time ) {
            if ( time < 0 ) {
                time = 0;
            }
            destroyAfterTime = time;
            StartDestroyTimer ();
        }

        public void StopDestroyTimer () {
            doDestroyOnTimerComplete = false;
        }

        /// <summary>
        /// The parameter shadows the field of the same name, so the clamped value is written
        /// through this. Passing a null system leaves the watch disarmed.
        /// </summary>
        public void DestroyOnParticleSystemComplete ( ParticleSystem ps , float stopEmissionAfterTime ) {
            stopEmissionAfterTime = Mathf.Clamp ( stopEmissionAfterTime , 0 , 60 );

            cachedParticleSystem                    = ps;
            this.stopEmissionAfterTime              = stopEmissionAfterTime;
            stopEmissionStartTime                   = Time.time;
            doDestroyOnParticleSystemComplete       = cachedParticleSystem != null;
        }

        /// <summary>
        /// The fade delay is clamped to 0–60 seconds and timed from this call. The volume is
        /// captured here, so any change to it before the fade is overwritten once fading starts.
        /// </summary>
        public void DestroyOnAudioSourcePlayingComplete ( AudioSource audioSource , float startFadeOutDelay , AnimationCurve fadeOutCurve ) {
            startFadeOutDelay           = Mathf.Clamp ( startFadeOutDelay , 0 , 60 );

            cachedAudioSource                   = audioSource;
            cachedAudioFadeOutCurve             = fadeOutCurve;
            audioStartFadeOutDelay              = startFadeOutDelay;
            audioFadeTimerStartTime             = Time.time;
            audioLastKeyframeTime               = cachedAudioFadeOutCurve.length > 0 ? cachedAudioFadeOutCurve[cachedAudioFadeOutCurve.length - 1].time : 0;
            audioFadeStartTime                  = float.MaxValue;
            audioStartingVolume                 = audioSource.volume;
            doDestroyOnAudioComplete            = cachedAudioSource != null;
        }

        #endregion
        #region Destroy On Timer 
        private void UpdateDestroyOnTimer () {

            if ( isDestroyed ) {
                return;
            }

            if ( doDestroyOnTimerComplete && Time.time - timerStart >= destroyAfterTime ) {
                Tools.SafeDestroy ( gameObject );
            }
        }

        #endregion
        #region Destroy on Particle System 
        /// <summary>
        /// Emission, children included, is stopped once the delay passes. The liveness check runs
        /// every frame, though, so a system with no live particles triggers destruction even before
        /// the delay.
        /// </summary>
        private void UpdateDestroyOnParticleSystem () {
            
            if ( isDestroyed ) {
                return;
            }

            if ( doDestroyOnParticleSystemComplete && cachedParticleSystem != null ) {

                if ( Time.time - stopEmissionStartTime >= stopEmissionAfterTime ) {
                    
                    if ( cachedParticleSystem.isEmitting ) {
                        cachedParticleSystem.Stop ( true );
                    }
                }
                
                if ( !cachedParticleSystem.IsAlive ( withChildren: true ) ) {
                    Tools.SafeDestroy ( gameObject );
                }
            }
        }

        #endregion
        #region Destroy on Audio 

        /// <summary>
        /// Example with the default curve, a 1s delay and volume 0.8: fading starts 1s after
        /// arming, and half a second later the volume is 0.4. Just after 1s of fading, destruction
        /// is requested. It is also requested on any frame where the source is not playing.
        /// </summary>
        private void UpdateDestroyOnAudio () {
            
            if ( isDestroyed ) {
                return;
            }

            if ( doDestroyOnAudioComplete && cachedAudioSource != null ) {

                if ( Time.time - audioFadeTimerStartTime >= audioStartFadeOutDelay && !audioIsFadingOut ) {
                    audioIsFadingOut     = true;
                    audioFadeStartTime   = Time.time;
                }

                if ( audioIsFadingOut ) {
                    cachedAudioSource.volume = audioStartingVolume * cachedAudioFadeOutCurve.Evaluate ( Time.time - audioFadeStartTime);
                }
                
                if ( !cachedAudioSource.isPlaying || Time.time - audioFadeStartTime > audioLastKeyframeTime ) {
                    Tools.SafeDestroy ( gameObject );
                }
            }

        }

        #endregion
    }

}
