/*
 * Plays positioned sound effects from a timeline clip. When a clip starts, InitializeAudioSources
 * asks the power animation for source or target positions, and SpawnAudioSources creates,
 * configures and plays one audio source per position, recording a start and an end point for each.
 * While the clip runs, OnClipUpdate turns clip time into a 0–1 factor, and when the behaviour's
 * move flag is set, MoveAudioSources glides each source between its recorded points. The
 * behaviour's audioSources, startPositions and endPositions lists run in parallel, one shared
 * index per spawned sound. Finishing or resetting the clip hands teardown to the behaviour's
 * DestroyAudioSources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    public class SoundEffectTrackBehaviour : CombatAnimationTrackBehaviour<SoundEffectBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<SoundEffectBehaviour> clip, SoundEffectBehaviour behaviour)
        {
            InitializeAudioSources(behaviour);
        }

        protected override void OnClipUpdate(ScriptPlayable<SoundEffectBehaviour> clip, SoundEffectBehaviour behaviour)
        {
            // Spawns the sources if no start call has done so. Once initialized is true, later
            // updates skip this, so sources are made once rather than every frame.
            if (!behaviour.initialized)
            {
                InitializeAudioSources(behaviour);
            }

            if (behaviour.move)
            {
                float time = (float)clip.GetTime();
                float length = (float)clip.GetDuration();
                // Normalised clip progress runs from 0 at the clip start to 1 at its end, e.g.
                // 0.25 s into a 1 s clip gives 0.25.
                float factor = time / length;

                MoveAudioSources(behaviour, factor);
            }
        }

        protected override void OnClipFinished(ScriptPlayable<SoundEffectBehaviour> clip, SoundEffectBehaviour behaviour)
        {
            behaviour.DestroyAudioSources();
        }

        protected override void OnClipReset(ScriptPlayable<SoundEffectBehaviour> clip, SoundEffectBehaviour behaviour)
        {
            behaviour.DestroyAudioSources();
        }

        private void InitializeAudioSources(SoundEffectBehaviour behaviour)
        {
            // Fresh lists replace any earlier ones, so the three lists start empty and grow in
            // step, one entry per SpawnAudioSources call.
            behaviour.audioSources = new List<AudioSource>();
            behaviour.startPositions = new List<Vector3>();
            behaviour.endPositions = new List<Vector3>();

            Vector3 source = Vector3.zero;
            // With move false, both flags are false whatever the movement type.
            bool attachToSource = (behaviour.movementType == SoundEffectBehaviour.MovementType.FollowSource) && behaviour.move;
            bool attachToTarget = (behaviour.movementType == SoundEffectBehaviour.MovementType.FollowTarget) && behaviour.move;

            switch (behaviour.context)
            {
                // Sound effect is attached to the Source. Find and use that position.
                case SoundEffectBehaviour.Context.Source:

                    source = powerAnimation.GetTimelineUnitPosition(behaviour.centered, false);
                    SpawnAudioSources(behaviour, source, attachToSource, attachToTarget, false);

                    break;

                // Sound effect is attached to Target. Average out all possible positions and use that.
                case SoundEffectBehaviour.Context.Target:

                    IList<Vector3> targets = powerAnimation.GetTimelineTargetPosition(behaviour.centered);

                    for (int i = 0, l = targets.Count; i < l; i++)
                    {
                        source += targets[i];
                    }

                    // Averages the target positions: targets at (0,0,0) and (2,0,4) give (1,0,2).
                    source /= targets.Count;
                    SpawnAudioSources(behaviour, source, attachToSource, attachToTarget, false);

                    break;

                // Unlike Target, this spawns one source per target at that target's own position.
                // It passes the index so the source can be tied to that target, and targetAll
                // makes MoveToTarget end at the same target.
                case SoundEffectBehaviour.Context.TargetAll:

                    IList<Vector3> targetsAll = powerAnimation.GetTimelineTargetPosition(behaviour.centered);

                    for (int i = 0, l = targetsAll.Count; i < l; i++)
                    {
                        SpawnAudioSources(behaviour, targetsAll[i], attachToSource, attachToTarget, true, i);
                    }

                    break;
            }

            behaviour.initialized = true;
        }


        /// <summary>
        /// Creates one audio source at position plus the z nudge, fixed offset and random variance,
        /// applies clip, volume, pitch and loop settings, then records the start and end points
        /// that MoveAudioSources interpolates, and starts playback. targetIndex is 0 unless
        /// TargetAll passes a target's index.
        /// </summary>
        private void SpawnAudioSources(SoundEffectBehaviour behaviour, Vector3 position, bool attachToSource, bool attachToTarget, bool targetAll, int targetIndex = 0)
        {
            Vector3 offsetPosition;
            Vector3 startPosition;
            Vector3 endPosition;
            Vector3 variance;
            Vector3 moveTargetVariance;

            // Just move it on the Z so that it appears over the Target.
            offsetPosition = position + new Vector3(0, 0, -0.001f);

            // Picks a random offset within ±|variance| on each axis. Abs makes a negative setting
            // behave like a positive one: variance.x of -0.3 or 0.3 both give x in [-0.3, 0.3].
            variance = new Vector3(
                UnityEngine.Random.Range(-Mathf.Abs(behaviour.variance.x), Mathf.Abs(behaviour.variance.x)),
                UnityEngine.Random.Range(-Mathf.Abs(behaviour.variance.y), Mathf.Abs(behaviour.variance.y)),
                UnityEngine.Random.Range(-Mathf.Abs(behaviour.variance.z), Mathf.Abs(behaviour.variance.z)));

            offsetPosition += behaviour.offset + variance;

            // The argument order here puts attachToTarget before attachToSource.
            AudioSource audioSource = powerAnimation.CreateAudioSource(behaviour.audioSourceTemplate, offsetPosition, attachToTarget, attachToSource, targetIndex);

            // Keep track of sounds spawned, and set their properties.
            behaviour.audioSources.Add(audioSource);

            if (behaviour.audioClip != null)
            {
                audioSource.clip = behaviour.audioClip;
            }

            if (behaviour.overrideTemplateVolume)
            {
                audioSource.volume = behaviour.volume;
            }

            if (behaviour.overrideTemplatePitch)
            {
                audioSource.pitch = behaviour.pitch;
            }

            if (behaviour.overrideTemplateLoop)
            {
                audioSource.loop = behaviour.loop;
            }

            // Randomisation runs after the template overrides, so when both are enabled the random
            // clip, volume or pitch wins. The int overload of Random.Range excludes its maximum,
            // giving an index from 0 to Count - 1.
            if (behaviour.randomizeAudioClip && behaviour.randomAudioClipList.Count > 0)
            {
                AudioClip randomAudioClip = behaviour.randomAudioClipList[UnityEngine.Random.Range(0, behaviour.randomAudioClipList.Count)];

                audioSource.clip = randomAudioClip;
            }

            if (behaviour.randomizeVolume)
            {
                // The float overload includes both bounds, e.g. min 0.8 and max 1.0 give a volume
                // anywhere in [0.8, 1.0].
                float randomVolume = UnityEngine.Random.Range(behaviour.minVolume, behaviour.maxVolume);

                audioSource.volume = randomVolume;
            }

            if (behaviour.randomizePitch)
            {
                float randomPitch = UnityEngine.Random.Range(behaviour.minPitch, behaviour.maxPitch);

                audioSource.pitch = randomPitch;
            }

            // Assume we're already spawning at the right position.
            behaviour.startPositions.Add(offsetPosition);

            // Calculate the ending point from the movement type.
            endPosition = Vector3.zero;

            // FollowSource, and any type without a case here, leave endPosition at zero before the
            // move-target offset and variance are added.
            switch (behaviour.movementType)
            {
                case SoundEffectBehaviour.MovementType.MoveToSource:

                    endPosition = powerAnimation.GetTimelineUnitPosition(behaviour.toCenter, false);
                    endPosition += behaviour.vector; //optional offset

                    break;

                case SoundEffectBehaviour.MovementType.MoveToTarget:

                    // For a per-target sound, the end is that same target's position plus vector.
                    // Otherwise all targets are averaged, as in InitializeAudioSources.
                    if (targetAll)
                    {
                        endPosition = position + behaviour.vector;
                    }
                    else
                    {
                        IList<Vector3> targets = powerAnimation.GetTimelineTargetPosition(behaviour.toCenter);

                        for (int i = 0, l = targets.Count; i < l; i++)
                        {
                            endPosition += targets[i];
                        }

                        endPosition /= targets.Count;
                        endPosition += behaviour.vector; //optional offset
                    }
                    break;

                case SoundEffectBehaviour.MovementType.MoveToVector:

                    endPosition = behaviour.vector;

                    break;

                case SoundEffectBehaviour.MovementType.FollowSource:
                    break;
            }

            moveTargetVariance = new Vector3(
                UnityEngine.Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.x), Mathf.Abs(behaviour.moveTargetVariance.x)),
                UnityEngine.Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.y), Mathf.Abs(behaviour.moveTargetVariance.y)),
                UnityEngine.Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.z), Mathf.Abs(behaviour.moveTargetVariance.z)));

            // The end point gets its own offset and an independently rolled variance, plus the
            // same small z nudge as the start.
            endPosition += behaviour.moveTargetOffset + moveTargetVariance;
            endPosition += new Vector3(0, 0, -0.001f);

            behaviour.endPositions.Add(endPosition);

            audioSource.Play();
        }

        /// <summary>
        /// Places every spawned source for the current factor. MoveToMovingSource chases the source
        /// unit's live position on each update, so its end is not fixed. All other types
        /// interpolate between the recorded start and end and add a jump arc.
        /// </summary>
        private void MoveAudioSources(SoundEffectBehaviour behaviour, float factor)
        {
            for (int i = 0, l = behaviour.audioSources.Count; i < l; i++)
            {
                if (behaviour.movementType == SoundEffectBehaviour.MovementType.MoveToMovingSource)
                {
                    Transform audioTransform = behaviour.audioSources[i].transform;
                    // The variance is re-rolled on every update, so the chased point shifts within
                    // ±|moveTargetVariance| from frame to frame.
                    Vector3 sourcePosition = powerAnimation.GetTimelineUnitPosition(behaviour.toCenter, true);

                    Vector3 moveTargetVariance = new Vector3(
                        UnityEngine.Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.x), Mathf.Abs(behaviour.moveTargetVariance.x)),
                        UnityEngine.Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.y), Mathf.Abs(behaviour.moveTargetVariance.y)),
                        UnityEngine.Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.z), Mathf.Abs(behaviour.moveTargetVariance.z)));

                    Vector3 targetPosition = sourcePosition + (behaviour.moveTargetOffset + moveTargetVariance);
                    Vector3 deltaPosition = targetPosition - audioTransform.position;

                    // Moves a fraction of the remaining gap each frame, scaled by the eased factor
                    // and frame time: a gap of 2 with easing 0.5 and deltaTime 0.02 moves 0.02
                    // this frame.
                    audioTransform.position += deltaPosition * behaviour.easing.Evaluate(factor) * Time.deltaTime;
                }
                else
                {
                    Vector3 position;
                    Vector3 jump;
                    Vector3 offset;

                    position = Vector3.Lerp(behaviour.startPositions[i], behaviour.endPositions[i], behaviour.easing.Evaluate(factor));
                    offset = Vector3.up * behaviour.jumpHeight;
                    // Parabolic lift: -4(factor - 0.5)^2 + 1 is 0 at factor 0 and 1 and peaks at 1
                    // at factor 0.5. At factor 0.25 it is 0.75, so the sound rises to three
                    // quarters of jumpHeight.
                    jump = Vector3.Lerp(Vector3.zero, offset, Mathf.Pow(factor - 0.5f, 2) * -4 + 1);

                    powerAnimation.MoveAudioSource(behaviour.audioSources[i], position + jump);
                }
            }
        }
    }
}
