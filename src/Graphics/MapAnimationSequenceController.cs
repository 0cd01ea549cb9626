/*
 * Runs a timed sweep whose progress, from 0 to 1, is how far along the line from the sequence's
 * start to its end it has reached. Each frame every listed target is projected onto that line. A
 * target is restarted once when the sweep has passed its projection and it lies within half the
 * width of the line. Start draws an initial delay. Update advances time and calls PlayTargetsUpTo;
 * at either end it clears the played set, applies the loop type and draws a loop delay.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Sweeps a line from the sequence's start to its end and plays each target as the sweep reaches it
    /// (targets farther than half the sequence's width from the line are left alone).
    /// </summary>
    public class MapAnimationSequenceController : MonoBehaviour
    {
        /// <summary>
        /// Used as in MapAnimation: Repeat restarts from 0, PingPong sweeps back, and Once stops
        /// after one pass.
        /// </summary>
        public enum LoopType
        {
            Repeat,
            PingPong,
            Once
        }

        // Set by the map controller (and the map tools): scales the sequence's coordinates to world units.
        public static GraphicsScaler mapScaler;

        public MapAnimationSequenceAsset sequence;
        public List<MapAnimationSequenceTarget> targets = new List<MapAnimationSequenceTarget>();

        /// <summary>
        /// Targets already played in the current pass; without this set a reached target would
        /// restart every frame.
        /// </summary>
        private readonly HashSet<MapAnimationSequenceTarget> played = new HashSet<MapAnimationSequenceTarget>();
        private float currentTime;
        private float delayTime;
        private float direction = 1f;
        private bool finished;

        private void Start()
        {
            if (sequence != null)
            {
                // Mathf.Max guards a max below the min, as in MapAnimation.
                delayTime = Random.Range(sequence.startDelayMin, Mathf.Max(sequence.startDelayMin, sequence.startDelayMax));
            }
        }

        private void Update()
        {
            if (sequence == null || sequence.duration <= 0f || finished)
            {
                return;
            }

            if (delayTime > 0f)
            {
                delayTime -= Time.deltaTime;
                return;
            }

            currentTime += Time.deltaTime * direction;
            // The time can overshoot, so progress is clamped: with duration 4 and time 4.1,
            // progress is 1.
            PlayTargetsUpTo(Mathf.Clamp01(currentTime / sequence.duration));

            if (currentTime >= sequence.duration || currentTime <= 0f)
            {
                // Clearing here lets every target play again on the next pass, including the
                // return sweep of PingPong.
                played.Clear();

                switch (sequence.loopType)
                {
                    case LoopType.Once:
                        finished = true;
                        break;
                    case LoopType.PingPong:
                        direction = -direction;
                        break;
                    case LoopType.Repeat:
                        // PingPong keeps the time and reverses instead, so the next pass runs from
                        // the end back toward 0.
                        currentTime = 0f;
                        break;
                }

                delayTime = Random.Range(sequence.loopDelayMin, Mathf.Max(sequence.loopDelayMin, sequence.loopDelayMax));
            }
        }

        private void PlayTargetsUpTo(float progress)
        {
            float scale = mapScaler != null ? mapScaler.WorldScale : 1f;
            // Everything is converted to world units so it can be compared with the targets' world
            // positions.
            Vector2 start = sequence.start * scale;
            Vector2 line = (sequence.end - sequence.start) * scale;
            float lengthSquared = line.sqrMagnitude;
            float halfWidth = sequence.width * scale * 0.5f;

            foreach (var target in targets)
            {
                if (target == null || played.Contains(target))
                {
                    continue;
                }

                Vector2 offset = (Vector2)target.transform.position - start;
                // along is the target's projection as a fraction of the line. With start (0,0),
                // end (10,0) and a target at (4,3), along is 0.4 and distance is 3. A zero-length
                // line gives 0.
                float along = lengthSquared > 0f ? Vector2.Dot(offset, line) / lengthSquared : 0f;
                float distance = (offset - line * along).magnitude;
                // Going forward, a target is reached once progress passes its along. Going
                // backward, it is reached once progress drops to it. A target beyond the end
                // (along over 1) is never reached going forward.
                bool reached = direction > 0f ? along <= progress : along >= progress;

                // A target must also lie within half the width of the line; with a scaled width of
                // 2, the target above at distance 3 is skipped.
                if (reached && distance <= halfWidth)
                {
                    played.Add(target);
                    target.Play();
                }
            }
        }
    }
}
