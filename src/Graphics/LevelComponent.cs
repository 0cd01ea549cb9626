/*
 * Drives one level decoration: a frame animation on its SpriteRenderer, plus three independent
 * tracks (movement along a polyline, alpha fade and a shader offset) and a looping water shader
 * effect. Restart resets the frame clock and, through the shared Restart overload, gives each
 * track a fresh time, direction and random initial delay. Update advances everything every frame,
 * sprite frames first and water last, and each track goes through one generic Update that spends
 * the frame time across delays and loop ends and calls that track's set method. Offset and water
 * write into one MaterialPropertyBlock.
 */
using Peltetix.SRRW.Data;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Represents a visual element of a level.
    /// </summary>
    public class LevelComponent : MonoBehaviour
    {
        /// <summary>
        /// Hide disables the renderer while a delay runs; Hold leaves it enabled so the current
        /// frame stays visible.
        /// </summary>
        public enum DelayBehaviour
        {
            Hide,
            Hold
        }

        /// <summary>
        /// Chooses what the generic Update does when a track passes its end. Repeat jumps back to
        /// 0, PingPong reverses direction, and Once stops at the end by setting the direction to 0.
        /// </summary>
        public enum LoopType
        {
            Repeat,
            PingPong,
            Once
        }
        [SerializeField]
        private SpriteRenderer spriteRenderer;

        [SerializeField]
        private LevelAnimation levelAnimation;

        /// <summary>
        /// Bounds in seconds for the random delay before the frame animation first plays.
        /// RandomDelay raises both to at least zero and raises the maximum to at least the minimum.
        /// </summary>
        public float initialDelayMinimum;

        public float initialDelayMaximum;

        public DelayBehaviour initialDelayBehaviour;

        public float loopDelayMinimum;

        public float loopDelayMaximum;

        public DelayBehaviour loopDelayBehaviour;

        public bool movementEnabled;
        public Vector2 movementStart;
        public Vector2 movementEnd;

        /// <summary>
        /// The polyline the movement track follows. Assign it through MovementPoints so that
        /// movementMagnitudes and movementTotalMagnitude stay in step with it.
        /// </summary>
        [SerializeField]
        private List<Vector2> movementPoints;

        /// <summary>
        /// Holds at index i the length of the segment from point i-1 to point i, with 0 at index 0,
        /// so the indices match movementPoints.
        /// </summary>
        [SerializeField]
        private List<float> movementMagnitudes;

        [SerializeField]
        private float movementTotalMagnitude;

        public float movementDuration;
        public LoopType movementLoopType;
        public float movementStartTime;

        public float movementInitialDelayMinimum;

        public float movementInitialDelayMaximum;

        public float movementLoopDelayMinimum;

        public float movementLoopDelayMaximum;
        /// <summary>
        /// Maps normalized time to the fraction of the total path length travelled.
        /// </summary>
        public AnimationCurve movementCurve = AnimationCurve.Linear(0, 0, 1, 1);

        public bool fadeEnabled;
        public float fadeStart;
        public float fadeEnd;
        public float fadeDuration;
        public LoopType fadeLoopType;
        public float fadeStartTime;

        public float fadeInitialDelayMinimum;

        public float fadeInitialDelayMaximum;

        public float fadeLoopDelayMinimum;

        public float fadeLoopDelayMaximum;

        public AnimationCurve fadeCurve = AnimationCurve.Linear(0, 0, 1, 1);

        public bool offsetAnimationEnabled;
        public Vector2 offsetAnimationVector;
        public float offsetAnimationDuration;
        public LoopType offsetAnimationLoopType;
        public float offsetAnimationStartTime;

        public float offsetAnimationInitialDelayMinimum;

        public float offsetAnimationInitialDelayMaximum;

        public float offsetAnimationLoopDelayMinimum;

        public float offsetAnimationLoopDelayMaximum;

        public AnimationCurve offsetAnimationCurve = AnimationCurve.Linear(0, 0, 1, 1);

        public bool waterEnabled;

        public float waterSegmentation = 32;

        public float waterMultiplier = 1;

        public float waterMagnitude = .1f;
        public float waterDuration;

        private Transform cachedTransform;
        private int animationFrameCount;
        private float animationMaxTime;
        private float animationTime;
        private float delayTime;
        /// <summary>
        /// Track direction: 1 means forward, -1 means backward during PingPong, and 0 means a Once
        /// track has finished.
        /// </summary>
        private float movementDirection = 1;
        private float movementTime;
        private float movementDelayTime;
        private float fadeDirection = 1;
        private float fadeTime;
        private float fadeDelayTime;
        private float offsetAnimationDirection = 1;
        private float offsetAnimationTime;
        private float offsetAnimationDelayTime;
        private float waterTime;

        private MaterialPropertyBlock materialPropertyBlock;

        /// <summary>
        /// Resets one track. The time starts at startTime as a fraction of the duration: with
        /// duration 4, startTime 0.25 gives 1 s, and 1.5 is clamped to 1 and gives 4 s. The
        /// direction goes forward and a new initial delay is drawn. An enabled track immediately
        /// shows its time-0 state, and Update applies the start time once the delay has run out.
        /// </summary>
        private void Restart(ref float time, ref float duration, ref float startTime, ref float direction, ref float delayTime, ref float initialDelayMinimum, ref float initialDelayMaximum, ref bool enabled, Action<float> setAction)
        {
            time = duration * startTime.Clamp(0f, 1f);
            direction = 1;
            delayTime = RandomDelay(initialDelayMinimum, initialDelayMaximum);
            if (enabled)
            {
                setAction(0);
            }
        }

        /// <summary>
        /// Restarts all animation states.
        /// </summary>
        public void Restart()
        {
            // Awake calls this only when levelAnimation has at least one frame, because frame 0 is
            // shown right away.
            animationFrameCount = levelAnimation.frames.Count;
            // Gives the length of one pass; for example, 12 frames at 6 fps give 2 seconds.
            animationMaxTime = animationFrameCount / levelAnimation.fps;
            animationTime = 0;
            spriteRenderer.sprite = levelAnimation.frames[0];
            delayTime = RandomDelay(initialDelayMinimum, initialDelayMaximum);
            // Only a non-zero delay applies the behaviour. With Hide, the renderer stays off until
            // UpdateSpriteAnimation switches it back on when the delay ends.
            if (delayTime > 0)
            {
                SetSpriteDelayBehaviour(initialDelayBehaviour);
            }
            Restart(ref movementTime, ref movementDuration, ref movementStartTime, ref movementDirection, ref movementDelayTime, ref movementInitialDelayMinimum, ref movementInitialDelayMaximum, ref movementEnabled, SetSpriteMovePosition);
            Restart(ref fadeTime, ref fadeDuration, ref fadeStartTime, ref fadeDirection, ref fadeDelayTime, ref fadeInitialDelayMinimum, ref fadeInitialDelayMaximum, ref fadeEnabled, SetSpriteFadeAmount);
            Restart(ref offsetAnimationTime, ref offsetAnimationDuration, ref offsetAnimationStartTime, ref offsetAnimationDirection, ref offsetAnimationDelayTime, ref offsetAnimationInitialDelayMinimum, ref offsetAnimationInitialDelayMaximum, ref offsetAnimationEnabled, SetOffsetAnimation);
            waterTime = 0;
        }

        /// <summary>
        /// Returns or sets movement points.
        /// </summary>
        public List<Vector2> MovementPoints
        {
            get
            {
                return movementPoints;
            }
            set
            {
                movementPoints = value;
                movementTotalMagnitude = 0f;
                // Example: points (0,0), (3,4) and (3,10) give magnitudes [0, 5, 6] and a total of
                // 11.
                movementMagnitudes = new List<float>();
                movementMagnitudes.Add(0f);
                for (int i = 1, count = movementPoints.Count; i < count; ++i)
                {
                    float m = (movementPoints[i] - movementPoints[i - 1]).magnitude;
                    movementMagnitudes.Add(m);
                    movementTotalMagnitude += m;
                }
            }
        }

        private float RandomDelay(float minimum, float maximum)
        {
            minimum = minimum.ClampMin(0);
            maximum = maximum.ClampMin(minimum);
            // Random.Range with floats can return either bound, so equal bounds of 0 mean no
            // delay.
            return UnityEngine.Random.Range(minimum, maximum);
        }

        private void SetSpriteDelayBehaviour(DelayBehaviour delayBehaviour)
        {
            spriteRenderer.enabled = delayBehaviour != DelayBehaviour.Hide;
        }

        private void SetSpriteMovePosition(float movementTime)
        {
            // Does nothing when the duration is not positive, which also keeps the division below
            // away from zero.
            if (movementDuration > 0)
            {
                float current = movementCurve.Evaluate((movementTime) / movementDuration);
                float previousMagnitude = 0;
                float currentMagnitude = 0;
                // Walks the segments until the curve value lies below the cumulative length
                // fraction, then interpolates inside that segment. With the example points, a
                // value of 0.6 is 6.6 of 11 units. Segment 1 ends at 5/11 and segment 2 at 11/11,
                // so f = (6.6 - 5) / 6 ≈ 0.27 and the position becomes (3, 5.6).
                for (int i = 1, count = movementPoints.Count; i < count; ++i)
                {
                    currentMagnitude += movementMagnitudes[i];
                    // The comparison is strict, so a value of 1 or more matches no segment and the
                    // position is left as it was. A Vector2 assigned to localPosition sets z to 0.
                    if (current < currentMagnitude / movementTotalMagnitude)
                    {
                        float f = (current * movementTotalMagnitude - previousMagnitude) / (currentMagnitude - previousMagnitude);
                        cachedTransform.localPosition = Vector2.Lerp(movementPoints[i - 1], movementPoints[i], f);
                        return;
                    }
                    previousMagnitude = currentMagnitude;
                }
            }
        }

        private void SetSpriteFadeAmount(float fadeTime)
        {
            if (fadeDuration > 0)
            {
                float current = fadeCurve.Evaluate((fadeTime) / fadeDuration);
                Color color = spriteRenderer.color;
                // Only alpha changes. Mathf.Lerp clamps the curve value to 0..1, so the alpha
                // stays between fadeStart and fadeEnd.
                color.a = Mathf.Lerp(fadeStart, fadeEnd, current);
                spriteRenderer.color = color;
            }
        }

        private void SetOffsetAnimation(float offsetAnimationTime)
        {
            if (offsetAnimationEnabled)
            {
                float offsetAnimation = offsetAnimationDuration > 0f ? offsetAnimationCurve.Evaluate(offsetAnimationTime / offsetAnimationDuration) : 0f;
                // Reads the renderer's current block first so that values set earlier, such as the
                // water settings, are kept in this write.
                spriteRenderer.GetPropertyBlock(materialPropertyBlock);
                materialPropertyBlock.SetVector("_MainTex_SpriteCoords", spriteRenderer.sprite.Coords());
                materialPropertyBlock.SetVector("_MainTex_SpriteSize", spriteRenderer.sprite.Size());
                materialPropertyBlock.SetVector("_OffsetVector", offsetAnimationVector);
                materialPropertyBlock.SetFloat("_AnimationFactor", offsetAnimation);
                spriteRenderer.SetPropertyBlock(materialPropertyBlock);
            }
        }

        private void Awake()
        {
            // Both of these must exist before the movement setup and Restart below, whose set
            // methods use the transform and the block.
            cachedTransform = transform;
            materialPropertyBlock = new MaterialPropertyBlock();

            // When movement is enabled but fewer than two points were serialized, movementStart
            // and movementEnd become a two-point path. Going through the property also builds the
            // segment lengths.
            if (movementEnabled && (movementPoints == null || movementPoints.Count < 2))
            {
                MovementPoints = new List<Vector2> { movementStart, movementEnd };
            }

            if (levelAnimation != null && levelAnimation.frames.Count > 0)
            {
                Restart();
            }
        }

        private void Update()
        {
            UpdateSpriteAnimation(Time.deltaTime);
            // Offset and water both write _AnimationFactor to the renderer's block; when both run
            // in one frame, the water value is written last.
            Update(Time.deltaTime, ref movementEnabled, ref movementDuration, ref movementDelayTime, ref movementTime, ref movementDirection, ref movementLoopType, ref movementLoopDelayMinimum, ref movementLoopDelayMaximum, SetSpriteMovePosition);
            Update(Time.deltaTime, ref fadeEnabled, ref fadeDuration, ref fadeDelayTime, ref fadeTime, ref fadeDirection, ref fadeLoopType, ref fadeLoopDelayMinimum, ref fadeLoopDelayMaximum, SetSpriteFadeAmount);
            Update(Time.deltaTime, ref offsetAnimationEnabled, ref offsetAnimationDuration, ref offsetAnimationDelayTime, ref offsetAnimationTime, ref offsetAnimationDirection, ref offsetAnimationLoopType, ref offsetAnimationLoopDelayMinimum, ref offsetAnimationLoopDelayMaximum, SetOffsetAnimation);
            UpdateWater(Time.deltaTime);
        }

        private void UpdateSpriteAnimation(float frameTime)
        {
            // Spends the whole frame time, possibly across several delays and passes. The loop
            // ends once the time is used up or there is nothing to animate.
            while (frameTime > 0)
            {
                // Update delay time
                if (delayTime > 0)
                {
                    if (delayTime > frameTime)
                    {
                        delayTime -= frameTime;
                        frameTime = 0;
                    }
                    else
                    {
                        frameTime -= delayTime;
                        delayTime = 0;
                    }
                }

                // Animate
                if (delayTime <= 0)
                {
                    // A pending Hide ends here, since the renderer is switched on whenever no
                    // delay remains.
                    spriteRenderer.enabled = true;
                    if (levelAnimation != null && animationFrameCount > 0)
                    {
                        int frame = ((int)((animationTime * levelAnimation.fps) % animationFrameCount));
                        spriteRenderer.sprite = levelAnimation.frames[frame];

                        float newAnimationTime = animationTime + frameTime;
                        if (animationMaxTime > newAnimationTime)
                        {
                            frameTime = 0;
                            animationTime = newAnimationTime;
                        }
                        else
                        {
                            // Only the part of the frame time beyond the end of the pass carries
                            // over. Example: with a 2 s pass, time 1.9 and frame time 0.3 leave
                            // 0.2, which plays frame 0 at once if the new loop delay is 0.
                            frameTime -= (animationMaxTime - animationTime);
                            animationTime = 0;
                            delayTime = RandomDelay(loopDelayMinimum, loopDelayMaximum);
                            if (delayTime > 0)
                            {
                                SetSpriteDelayBehaviour(loopDelayBehaviour);
                            }
                        }
                    }
                    else
                    {
                        frameTime = 0;
                    }
                }
            }
        }

        private void UpdateWater(float frameTime)
        {
            if (!waterEnabled)
            {
                return;
            }
            float t = 0;
            if (waterDuration > 0)
            {
                // The phase wraps modulo the duration: with duration 2, time 1.9 plus 0.3 gives
                // 0.2 and t = 0.1. A non-positive duration leaves t at 0 and the water time
                // unchanged.
                waterTime = (waterTime + frameTime) % waterDuration;
                t = waterTime / waterDuration;
            }
            spriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetVector("_MainTex_SpriteCoords", spriteRenderer.sprite.Coords());
            materialPropertyBlock.SetVector("_MainTex_SpriteSize", spriteRenderer.sprite.Size());
            materialPropertyBlock.SetFloat("_SegmentationCount", waterSegmentation);
            materialPropertyBlock.SetFloat("_AnimationMultiplier", waterMultiplier);
            materialPropertyBlock.SetFloat("_AnimationMagnitude", waterMagnitude);
            materialPropertyBlock.SetFloat("_AnimationFactor", t);
            spriteRenderer.SetPropertyBlock(materialPropertyBlock);
        }

        private void Update(float frameTime, ref bool enabled, ref float duration, ref float delayTime, ref float time, ref float direction, ref LoopType loopType, ref float loopDelayMinimum, ref float loopDelayMaximum, Action<float> setAction)
        {
            // Disabled or zero-length tracks keep all their state, including any pending delay.
            if (!enabled || duration <= 0)
            {
                return;
            }

            while (frameTime > 0)
            {
                // Update delay time
                if (delayTime > 0)
                {
                    if (delayTime > frameTime)
                    {
                        delayTime -= frameTime;
                        frameTime = 0;
                    }
                    else
                    {
                        frameTime -= delayTime;
                        delayTime = 0;
                    }
                }

                // Animate
                if (delayTime <= 0)
                {
                    // Applies the current time before advancing, so the set method sees the value
                    // reached at the end of the previous step.
                    setAction(time);

                    // After a Once track finishes, direction 0 keeps newTime equal to time, so the
                    // track stays at its end and that end is re-applied every frame.
                    float newTime = time + frameTime * direction;
                    if (duration >= newTime && newTime >= 0)
                    {
                        // Simply tween movement forth/back
                        frameTime = 0;
                        time = newTime;
                    }
                    else
                    {
                        // Directional over- or underflow
                        if (direction > 0)
                        {
                            // Upper bound overflow
                            frameTime -= duration - time;
                            // PingPong example: duration 2, time 1.8 and frame time 0.5 keep 0.3,
                            // set the time to 2 and the direction to -1. If the loop delay is 0,
                            // the next iteration applies 2 and moves to 1.7.
                            switch (loopType)
                            {
                                case LoopType.Repeat:
                                    // Restart animation
                                    time = 0;
                                    break;
                                case LoopType.PingPong:
                                    // Move back
                                    time = duration;
                                    direction = -1;
                                    break;
                                case LoopType.Once:
                                    // Terminate animation
                                    time = duration;
                                    direction = 0;
                                    break;
                            }
                        }
                        else
                        {
                            // Lower bound underflow
                            frameTime -= time;
                            // The leftover time carries into the forward leg; for example, time
                            // 0.1 with 0.4 of frame time leaves 0.3.
                            time = 0;
                            direction = 1;
                            // Move forth
                        }
                        // Shows the boundary state before the loop delay starts, so the pause
                        // holds the end, or the start after Repeat.
                        setAction(time);
                        delayTime = RandomDelay(loopDelayMinimum, loopDelayMaximum);
                    }
                }
            }
        }
    }
}
