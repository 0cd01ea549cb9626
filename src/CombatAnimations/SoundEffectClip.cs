/*
 * Defines the sound-effect clip and its track: an AudioSource template with override values, spawn
 * and movement settings that match the particle clip, and randomization ranges for clip, volume
 * and pitch. At runtime the behaviour keeps the spawned audio sources with their start and end
 * positions in three lists. DestroyAudioSources hands each live source to powerAnimation together
 * with a fade delay and a fade curve, then clears the lists and the initialized flag so that
 * playback can initialize again. OnPlayableDestroy cleans up only if the lists were created.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    public class SoundEffect : CombatAnimationClip<SoundEffectBehaviour> { }

    [System.Serializable]
    public class SoundEffectBehaviour : CombatAnimationClipBehaviour
    {        
        /// <summary>
        /// Has the same three choices as the particle clip's Context: source, averaged target, or
        /// every target.
        /// </summary>
        public enum Context { Source, Target, TargetAll }        

        [Header("Audio Source Template")]
        [SerializeField] public AudioSource audioSourceTemplate;
        [Header("Template Override Settings")]
        [SerializeField] public AudioClip audioClip;
        /// <summary>
        /// The Range attributes only limit the inspector sliders; code can still assign values
        /// outside them.
        /// </summary>
        [SerializeField] [Range(0, 1)] public float volume = 1;
        [SerializeField] [Range(-3, 3)] public float pitch = 1;

        [Space(8)]
        [SerializeField] public bool overrideTemplateVolume = false;
        [Space(8)]
        [SerializeField] public bool overrideTemplatePitch = false;
        [Space(8)]
        [SerializeField] public bool overrideTemplateLoop = false;
        [SerializeField] public bool loop = false;

        [Header("Spawn Position")]
        [SerializeField] public Context context = Context.Source;
        [SerializeField] public Vector3 offset = new Vector3();
        [SerializeField] public Vector3 variance = new Vector3();        
        [SerializeField] public bool centered = true;

        [Header("Movement")]
        [SerializeField] public bool move = false;
        /// <summary>
        /// Has the same movement options as the particle clip's MovementType.
        /// </summary>
        public enum MovementType { MoveToSource, MoveToTarget, MoveToVector, FollowSource, MoveToMovingSource, FollowTarget }
        [SerializeField] public MovementType movementType = MovementType.MoveToTarget;
        [SerializeField] public Vector3 vector = new Vector3();
        [SerializeField] public Vector3 moveTargetOffset = new Vector3();
        [SerializeField] public Vector3 moveTargetVariance = new Vector3();
        [SerializeField] public bool toCenter = false;
        [SerializeField] public AnimationCurve easing = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField] public float jumpHeight;

        [Header("Randomization Controls")]
        [SerializeField] public bool randomizeAudioClip = false;
        /// <summary>
        /// Clips to choose from when randomizeAudioClip is set.
        /// </summary>
        [SerializeField] public System.Collections.Generic.List<AudioClip> randomAudioClipList;
        [Space(8)]
        [SerializeField] public bool randomizeVolume = false;
        /// <summary>
        /// Lower and upper bounds of the random volume range; the defaults span 0.2 to 1.
        /// </summary>
        [SerializeField] [Range(0, 1)] public float minVolume = 0.2f;
        [SerializeField] [Range(0, 1)] public float maxVolume = 1;
        [Space(8)]
        [SerializeField] public bool randomizePitch = false;
        /// <summary>
        /// Pitch bounds default to 0.6 to 1.2, inside the slider range of -3 to 3.
        /// </summary>
        [SerializeField] [Range(-3, 3)] public float minPitch = 0.6f;
        [SerializeField] [Range(-3, 3)] public float maxPitch = 1.2f;

        /// <summary>
        /// The default curve eases from 1 down to 0; it is passed with the delay to
        /// powerAnimation.DestroyAudioSource to shape the fade.
        /// </summary>
        [SerializeField] public AnimationCurve fadeOutCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
        [Header("On Clip End")]
        [Tooltip("Once the clip ends the timer counts down. When the timer reaches 0 the system is stopped. Once audio is stopped the system is destroyed.")]
        [SerializeField] public float fadeAudioOutAfterTime = 0f;

        /// <summary>
        /// Runtime state only: auto-properties are not serialized by Unity, and the lists stay null
        /// until the sources are first spawned.
        /// </summary>
        public bool initialized { get; set; }
        public System.Collections.Generic.List<AudioSource> audioSources { get; set; }
        public System.Collections.Generic.List<Vector3> startPositions { get; set; }
        public System.Collections.Generic.List<Vector3> endPositions { get; set; }

        public void DestroyAudioSources()
        {
            for (var a = 0; a < audioSources.Count; a++)
            {
                // Destroyed Unity objects compare equal to null, so sources already removed
                // elsewhere are skipped.
                if (audioSources[a] != null)
                {                    
                    // Each source gets the same delay and curve, so all sources from this clip
                    // fade together.
                    powerAnimation.DestroyAudioSource(audioSources[a], fadeAudioOutAfterTime, this.fadeOutCurve);                    
                }
            }

            // Clearing the flag and the lists lets the clip spawn fresh sources if it plays again.
            this.initialized = false;
            this.audioSources.Clear();
            this.startPositions.Clear();
            this.endPositions.Clear();
        }

        public override void OnPlayableDestroy(Playable playable)
        {
            // This guard is needed because DestroyAudioSources reads Count and would throw if the
            // sources were never created.
            if (this.audioSources != null)
            {
                DestroyAudioSources();
            }
        }
    }

    /// <summary>
    /// Timeline track that accepts SoundEffect clips, binds to PowerAnimationData and runs them
    /// through SoundEffectTrackBehaviour.
    /// </summary>
    [TrackClipType(typeof(SoundEffect))]
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackColor(0, 1, 0)]
    public class SoundEffectTrack : CombatAnimationTrack<SoundEffectTrackBehaviour, SoundEffectBehaviour>
    {
    }
}
