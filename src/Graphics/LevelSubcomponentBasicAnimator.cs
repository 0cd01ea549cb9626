/*
 * Drives one value over time for a component and passes it to the subclass through SetState. Each
 * frame, Update advances currentTime toward duration and waits out delays before the first loop
 * and after each later one. Restart resets the timeline from startTime and draws an initial delay,
 * and PrepareSave puts the subclass state at time zero. When a step passes an end, loopType
 * decides whether time wraps to zero, turns back (PingPong) or stops at duration. Leftover frame
 * time is carried over, so one long frame can pass several loop ends.
 */
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    public abstract class LevelSubcomponentBasicAnimator : LevelSubcomponent
    {
        #region Public Serialized Fields
        public AnimationCurve animationCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        public float duration;

        public LoopType loopType;
        public float startTime;

        public float initialDelayMinimum;
        public float initialDelayMaximum;

        public float loopDelayMinimum;
        public float loopDelayMaximum;
        #endregion

        #region Private Fields
        /// <summary>
        /// Seconds into the animation; Update keeps it within 0..duration.
        /// </summary>
        private float currentTime;
        private float delayTime;
        /// <summary>
        /// 1 plays forward, -1 plays backward after a PingPong turn, and 0 holds at duration after
        /// a Once loop.
        /// </summary>
        private float loopDirection;
        #endregion

        #region Unity Init and Behaviours
        protected abstract void SetState(float currentTime);

        public override void Restart()
        {
            // startTime is in seconds here and is clamped to duration, so with duration 2 a
            // startTime of 5 starts at 2.
            currentTime = MathExtensions.Clamp(startTime, 0, duration);
            delayTime = GetRandomDelay(initialDelayMinimum, initialDelayMaximum);
            loopDirection = 1f;

            if (enabled)
            {
                SetState(currentTime);
            }
        }

        public override void PrepareSave()
        {
            if (enabled)
            {
                SetState(0);
            }
        }

        private void Update()
        {
            // A zero or negative duration leaves the subclass state untouched, and the timeline
            // does not advance.
            if (duration <= 0f) return;

            float frameTime = Time.deltaTime;

            for (; frameTime > 0; )
            {
                // Delay subtraction loop.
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

                if (delayTime <= 0f)
                {
                    // State is applied for the time before this step, so the value shown trails
                    // the advance by one step.
                    SetState(currentTime);

                    var newTime = currentTime + frameTime * loopDirection;
                    if (duration >= newTime && newTime >= 0)
                    {
                        frameTime = 0;
                        currentTime = newTime;
                    }
                    else
                    {
                        // Repeat example: with duration 2, currentTime 1.5 and frameTime 1,
                        // newTime is 2.5. The 0.5 needed to reach the end is used up, time wraps
                        // to 0, and the remaining 0.5 is spent on the next pass after any loop
                        // delay.
                        if (loopDirection > 0)
                        {
                            frameTime -= (duration - currentTime);

                            switch (loopType)
                            {
                                case LoopType.Repeat:
                                    currentTime = 0;
                                    break;
                                case LoopType.PingPong:
                                    currentTime = duration;
                                    loopDirection = -1;
                                    break;
                                case LoopType.Once:
                                    currentTime = duration;
                                    // With direction 0, every later newTime equals duration, which
                                    // is in range, so each frame only reapplies the end state.
                                    loopDirection = 0;
                                    break;
                            }
                        }
                        else
                        {
                            // A backward step that passes below zero uses up the time left to
                            // reach 0, then plays forward again.
                            frameTime -= currentTime;
                            currentTime = 0f;
                            loopDirection = 1f;
                        }

                        // this is our direction change point, set our animation to 0 in case we dip below with the delay
                        SetState(currentTime);
                        delayTime = GetRandomDelay(loopDelayMinimum, loopDelayMaximum);
                    }
                }
            }
        }
        #endregion
    }
}
