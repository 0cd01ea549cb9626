/*
 * Drives particle-effect clips on a combat timeline. When a clip starts, or on the first update
 * after a reset, InitializeParticleSystems resolves spawn positions from the source or targets and
 * calls SpawnParticleSystem for each instance. SpawnParticleSystem creates the instance and
 * appends its start and end positions to the behaviour's parallel lists. On every update with move
 * enabled, MoveParticleSystems uses the clip's normalized time to place each instance along its
 * path. Finishing or resetting the clip destroys the instances and clears the lists.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.CombatAnimations
{
    public class ParticleSystemAnimationTrackBehaviour : CombatAnimationTrackBehaviour<ParticleSystemAnimationBehaviour>
    {
        /// <summary>
        /// Initialization can also happen lazily in OnClipUpdate, because a finish or reset clears
        /// the initialized flag.
        /// </summary>
        protected override void OnClipStarted(ScriptPlayable<ParticleSystemAnimationBehaviour> clip, ParticleSystemAnimationBehaviour behaviour)
        {
            InitializeParticleSystems(behaviour);
        }


        protected override void OnClipFinished(ScriptPlayable<ParticleSystemAnimationBehaviour> clip, ParticleSystemAnimationBehaviour behaviour)
        {
            behaviour.DestroyParticleSystem();
        }


        protected override void OnClipUpdate(ScriptPlayable<ParticleSystemAnimationBehaviour> clip, ParticleSystemAnimationBehaviour behaviour)
        {
            if (!behaviour.initialized)
            {
                InitializeParticleSystems(behaviour);
            }

            var duration = clip.GetDuration();
            var time = clip.GetTime();

            behaviour.SetEmissionRateMultipler((float)time);

            if (behaviour.move)
            {
                // Normalized clip progress; for example 0.5 s into a 2 s clip gives 0.25, which
                // drives both the easing curve and the arc.
                float factor = (float)(clip.GetTime() / clip.GetDuration());
                MoveParticleSystems(behaviour, factor);
            }
        }

        protected override void OnClipReset(ScriptPlayable<ParticleSystemAnimationBehaviour> clip, ParticleSystemAnimationBehaviour behaviour)
        {
            behaviour.DestroyParticleSystem();
        }

        private void InitializeParticleSystems(ParticleSystemAnimationBehaviour behaviour)
        {
            // New lists replace any earlier ones, so the three lists always start empty and stay
            // index-aligned with each spawn.
            behaviour.particleSystems = new System.Collections.Generic.List<ParticleSystem>();

            behaviour.startPositions = new System.Collections.Generic.List<Vector3>();
            behaviour.endPositions = new System.Collections.Generic.List<Vector3>();

            Vector3 position = Vector3.zero;

            // Attachment is requested only when movement is enabled and the matching Follow type
            // is selected; otherwise the instance stays free in world space.
            bool attachToSource = behaviour.movementType == ParticleSystemAnimationBehaviour.MovementType.FollowSource && behaviour.move;
            bool attachToTarget = behaviour.movementType == ParticleSystemAnimationBehaviour.MovementType.FollowTarget && behaviour.move;

            switch (behaviour.context)
            {
                case ParticleSystemAnimationBehaviour.Context.Source:
                    position = powerAnimation.GetTimelineUnitPosition(behaviour.centered, false);
                    SpawnParticleSystem(behaviour, position, attachToSource, attachToTarget, false);
                    break;
                case ParticleSystemAnimationBehaviour.Context.Target:
                    // Averages all target positions into one spawn point; for example targets at
                    // (0,0,0) and (4,2,0) give (2,1,0).
                    var positions = powerAnimation.GetTimelineTargetPosition(behaviour.centered);

                    for (var t = 0; t < positions.Count; t++)
                    {
                        position += positions[t];
                    }

                    position /= positions.Count;
                    SpawnParticleSystem(behaviour, position, attachToSource, attachToTarget, false);
                    break;
                case ParticleSystemAnimationBehaviour.Context.TargetAll:
                    var allPostiions = powerAnimation.GetTimelineTargetPosition(behaviour.centered);

                    for (var t = 0; t < allPostiions.Count; t++)
                    {
                        // Passes the target index so that FollowTarget attachment and per-target
                        // data can refer to the right unit.
                        SpawnParticleSystem(behaviour, allPostiions[t], attachToSource, attachToTarget, true, t);
                    }
                    break;
            }

            behaviour.initialized = true;
        }

        private void SpawnParticleSystem(ParticleSystemAnimationBehaviour behaviour, Vector3 position, bool attachToSource, bool attachToTarget, bool targetAll, int targetIndex = 0)
        {
            // A small negative Z nudge is applied to both start and end positions.
            Vector3 startPosition = position + new Vector3(0, 0, -0.001f);

            // Each axis gets a random offset in plus or minus the absolute variance; the sign of
            // the inspector value does not matter.
            Vector3 variance = new Vector3(
                Random.Range(-Mathf.Abs(behaviour.variance.x), Mathf.Abs(behaviour.variance.x)),
                Random.Range(-Mathf.Abs(behaviour.variance.y), Mathf.Abs(behaviour.variance.y)),
                Random.Range(-Mathf.Abs(behaviour.variance.z), Mathf.Abs(behaviour.variance.z)));

            startPosition += behaviour.offset + variance;

            behaviour.particleSystems.Add(
                powerAnimation.CreateParticleSystem(
                    behaviour.particleSystem.gameObject,
                    startPosition,
                    behaviour.xRotationOnSpawn,
                    behaviour.enemySourcesUseNegativeXScale,
                    behaviour.flipHorizontal,
                    attachToSource,
                    attachToTarget,
                    targetIndex)
                );

            // Start and end positions are appended in the same call as the instance, keeping index
            // ps aligned across all three lists.
            behaviour.startPositions.Add(startPosition);

            // For FollowSource, MoveToMovingSource and FollowTarget no case sets this, so the end
            // position is just the offset, the variance and the Z nudge applied to zero.
            Vector3 endPosition = Vector3.zero;

            switch (behaviour.movementType)
            {
                case ParticleSystemAnimationBehaviour.MovementType.MoveToSource:
                    endPosition = powerAnimation.GetTimelineUnitPosition(behaviour.toCenter, false);
                    endPosition += behaviour.vector;
                    break;
                case ParticleSystemAnimationBehaviour.MovementType.MoveToTarget:
                    // With TargetAll, each instance moves relative to its own target's position
                    // instead of the averaged one.
                    if (targetAll)
                    {
                        endPosition = position + behaviour.vector;
                    }
                    else
                    {
                        // Uses toCenter rather than centered, so the end point can use a different
                        // anchor on the target than the spawn did.
                        var targetPositions = powerAnimation.GetTimelineTargetPosition(behaviour.toCenter);

                        for (var t = 0; t < targetPositions.Count; t++)
                        {
                            endPosition += targetPositions[t];
                        }

                        endPosition /= targetPositions.Count;
                        endPosition += behaviour.vector;
                    }
                    break;
                case ParticleSystemAnimationBehaviour.MovementType.MoveToVector:
                    // MoveToVector treats vector as an absolute world position, unlike the other
                    // cases, where it is added as an offset.
                    endPosition = behaviour.vector;
                    break;
                case ParticleSystemAnimationBehaviour.MovementType.FollowSource:
                    break;
            }

            var mtVariance = new Vector3(
                Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.x), Mathf.Abs(behaviour.moveTargetVariance.x)),
                Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.y), Mathf.Abs(behaviour.moveTargetVariance.y)),
                Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.z), Mathf.Abs(behaviour.moveTargetVariance.z)));

            // The move-target variance is rolled once per instance here, so the end point stays
            // fixed for the rest of the clip.
            endPosition += behaviour.moveTargetOffset + mtVariance;
            endPosition += new Vector3(0, 0, -0.001f);

            behaviour.endPositions.Add(endPosition);
        }


        private void MoveParticleSystems(ParticleSystemAnimationBehaviour behaviour, float factor)
        {            
            for (var ps = 0; ps < behaviour.particleSystems.Count; ps++)
            {                    
                // MoveToMovingSource chases the source's current position each frame instead of
                // interpolating between stored points.
                if (behaviour.movementType == ParticleSystemAnimationBehaviour.MovementType.MoveToMovingSource)
                {
                    var particleSystemTransform = behaviour.particleSystems[ps].transform;

                    var sourcePosition = powerAnimation.GetTimelineUnitPosition(behaviour.toCenter, true);

                    // This variance is re-rolled every frame, so the chase target jitters within
                    // the variance box.
                    var mtVariance = new Vector3(
                        Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.x), Mathf.Abs(behaviour.moveTargetVariance.x)),
                        Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.y), Mathf.Abs(behaviour.moveTargetVariance.y)),
                        Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.z), Mathf.Abs(behaviour.moveTargetVariance.z)));

                    var nextPosition = sourcePosition + (behaviour.moveTargetOffset + mtVariance);
                    var movement = nextPosition - particleSystemTransform.position;

                    // Moves a fraction of the remaining gap each frame; for example, a 10-unit gap
                    // with easing 0.5 and deltaTime 0.02 moves 0.1 units. The instance therefore
                    // approaches the source without a fixed arrival time.
                    particleSystemTransform.position += movement * behaviour.easing.Evaluate(factor) * Time.deltaTime;
                }
                else
                {
                    var position = Vector3.Lerp(behaviour.startPositions[ps], behaviour.endPositions[ps], behaviour.easing.Evaluate(factor));
                    // The parabola term is 0 at factor 0 and 1, and 1 at factor 0.5; for example
                    // factor 0.25 gives 0.75 times jumpHeight of lift.
                    var arcPosition = Vector3.Lerp(Vector3.zero, Vector3.up * behaviour.jumpHeight, Mathf.Pow(factor - .5f, 2) * -4 + 1);
                    powerAnimation.MoveParticleSystem(behaviour.particleSystems[ps], position + arcPosition);
                }
            }            
        }

    }
}
