/*
 * Holds the inspector settings of a particle-effect clip on a combat animation timeline, plus the
 * runtime state that ParticleSystemAnimationTrackBehaviour fills in when the clip plays. The track
 * behaviour creates the particle instances through powerAnimation and stores them with their start
 * and end positions in three lists that share one index. It then moves the instances between those
 * positions. DestroyParticleSystem hands each live instance back to powerAnimation together with
 * the stop delay, and clears the lists and the initialized flag so that a later update creates
 * fresh instances.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.CombatAnimations
{
    [System.Serializable]
    public class ParticleSystemAnimationBehaviour : CombatAnimationClipBehaviour
    {        
        /// <summary>
        /// Source spawns one system at the source unit, Target spawns one at the average of all
        /// target positions, and TargetAll spawns one per target.
        /// </summary>
        public enum Context { Source, Target, TargetAll }

        [SerializeField] public ParticleSystem particleSystem;
        [SerializeField] public Context context = Context.Source;
        [SerializeField] public Vector3 offset = new Vector3();
        [SerializeField] public Vector3 variance = new Vector3();
        [SerializeField] public bool centered = true;
        [SerializeField] public bool enemySourcesUseNegativeXScale = false;
        [SerializeField] public bool flipHorizontal = false;        

        /// <summary>
        /// Chooses how the spawned system's X rotation is set; the value is passed unchanged to
        /// powerAnimation.CreateParticleSystem.
        /// </summary>
        public enum XRotationType { Zero, MatchUnit, MatchGround }
        [SerializeField] public XRotationType xRotationOnSpawn = XRotationType.MatchUnit;

        [Space(8)]
        [Header("Movement")]
        [SerializeField] public bool move = false;
        public enum MovementType { MoveToSource, MoveToTarget, MoveToVector, FollowSource, MoveToMovingSource, FollowTarget }
        [SerializeField] public MovementType movementType = MovementType.MoveToTarget;
        [SerializeField] public Vector3 vector = new Vector3();
        [SerializeField] public Vector3 moveTargetOffset = new Vector3();
        [SerializeField] public Vector3 moveTargetVariance = new Vector3();
        [SerializeField] public bool toCenter = false;        
        [SerializeField] public AnimationCurve easing = AnimationCurve.Linear(0, 0, 1, 1);
        /// <summary>
        /// Peak height of the arc added on top of the straight-line path; 0 means no arc.
        /// </summary>
        [SerializeField] public float jumpHeight;

        [Header("On Clip End")]
        [Tooltip("Once the clip ends the timer counts down. When the timer reaches 0 the particle system is stopped. Once all particles reach end of life the system is destroyed.")]
        [SerializeField] public float stopEmissionAfterTime = 0f;

        /// <summary>
        /// Runtime state only: auto-properties are not serialized by Unity, so these start unset on
        /// each playable instance.
        /// </summary>
        public bool initialized { get; set; }
        public System.Collections.Generic.List<ParticleSystem> particleSystems { get; set; }
        public System.Collections.Generic.List<Vector3> startPositions { get; set; }
        public System.Collections.Generic.List<Vector3> endPositions { get; set; }

        public void SetEmissionRateMultipler(float time)
        {
            var emission = particleSystem.emission;
        }

        public void DestroyParticleSystem()
        {
            for (var ps = 0; ps < particleSystems.Count; ps++)
            {
                // Unity's overloaded equality makes destroyed objects compare equal to null, so
                // instances already destroyed elsewhere are skipped.
                if (particleSystems[ps] != null)
                {
                    powerAnimation.DestroyParticleSystem(particleSystems[ps], stopEmissionAfterTime);
                }
            }

            // Clearing the flag lets the next OnClipUpdate re-create the systems, for example when
            // the timeline is scrubbed back into the clip.
            this.initialized = false;
            this.particleSystems.Clear();
            this.startPositions.Clear();
            this.endPositions.Clear();
        }

        public override void OnPlayableDestroy(Playable playable)
        {
            // The lists stay null until the track behaviour first initializes this clip, and
            // DestroyParticleSystem would throw on Count without this check.
            if (this.particleSystems != null)
            {
                DestroyParticleSystem();
            }
        }
    }
}
