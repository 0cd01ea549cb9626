/*
 * Moves a decoration along an asset's points, offset from where it was placed and scaled by the
 * shared scaler, and fades its sprite's alpha. Both follow a normalized time passed through the
 * asset's easing curves. OnEnable subscribes Restart to the asset's restart event and then calls
 * it. Restart resets time and direction, draws a start delay and shows the pose for time 0. Update
 * waits out any delay, moves time forward or backward, handles the loop type at either end, draws
 * a loop delay and then calls SetState.
 */
using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Moves and fades a map decoration along the points of a MapAnimationAsset, with random start and loop delays.
    /// </summary>
    public class MapAnimation : MonoBehaviour
    {
        /// <summary>
        /// Update reads the asset's loop type: Repeat jumps back to time 0, PingPong reverses
        /// direction, and Once sets finished so Update stops.
        /// </summary>
        public enum LoopType
        {
            Repeat,
            PingPong,
            Once
        }

        // Set by the map controller (and the map tools): scales the asset's points to world units.
        public static GraphicsScaler mapScaler;

        public MapAnimationAsset animationAsset;
        public SpriteRenderer spriteRenderer;

        /// <summary>
        /// Captured in Awake, which Unity runs before OnEnable's first Restart, so every SetState
        /// offsets the points from the placed position.
        /// </summary>
        private Vector3 origin;
        private float currentTime;
        private float delayTime;
        /// <summary>
        /// This is +1 or -1; only PingPong flips it, and Restart sets it back to forward.
        /// </summary>
        private float direction = 1f;
        private bool finished;

        public void Restart()
        {
            currentTime = 0f;
            direction = 1f;
            finished = false;
            // Mathf.Max guards against a max below the min: min 2 and max 1 gives Random.Range(2,
            // 2), which is 2. Without an asset the delay is 0.
            delayTime = animationAsset != null ? Random.Range(animationAsset.startDelayMin, Mathf.Max(animationAsset.startDelayMin, animationAsset.startDelayMax)) : 0f;
            SetState(0f);
        }

        private void Awake()
        {
            origin = transform.localPosition;
        }

        private void OnEnable()
        {
            if (animationAsset != null)
            {
                // OnDisable removes this handler, so a disabled decoration ignores restarts and
                // repeated enables don't stack handlers.
                animationAsset.OnRestart += Restart;
            }

            Restart();
        }

        private void OnDisable()
        {
            if (animationAsset != null)
            {
                animationAsset.OnRestart -= Restart;
            }
        }

        private void Update()
        {
            // A zero or negative duration stops all animation, which also keeps SetState's
            // division by duration from running.
            if (animationAsset == null || animationAsset.duration <= 0f || finished)
            {
                return;
            }

            // Time doesn't advance while a delay is counting down.
            if (delayTime > 0f)
            {
                delayTime -= Time.deltaTime;
                return;
            }

            currentTime += Time.deltaTime * direction;

            // Reaching 0 counts as an end too, because PingPong runs backward toward it.
            if (currentTime >= animationAsset.duration || currentTime <= 0f)
            {
                // An overshoot is pulled back to the end it passed: with duration 2, a time of
                // 2.03 becomes 2.
                currentTime = Mathf.Clamp(currentTime, 0f, animationAsset.duration);

                switch (animationAsset.loopType)
                {
                    case LoopType.Once:
                        finished = true;
                        break;
                    case LoopType.PingPong:
                        direction = -direction;
                        break;
                    // Repeat starts over from time 0, so the next pass begins at the first point.
                    case LoopType.Repeat:
                        SetState(currentTime);
                        currentTime = 0f;
                        break;
                }

                delayTime = Random.Range(animationAsset.loopDelayMin, Mathf.Max(animationAsset.loopDelayMin, animationAsset.loopDelayMax));
            }

            // This runs every unpaused frame, after the time has moved and any end has been
            // handled.
            SetState(currentTime);
        }

        private void SetState(float time)
        {
            if (animationAsset == null || animationAsset.duration <= 0f)
            {
                return;
            }

            // The normalized time t runs from 0 to 1 over the duration.
            float t = time / animationAsset.duration;
            var points = animationAsset.movementPoints;

            if (points != null && points.Length > 0)
            {
                float scale = mapScaler != null ? mapScaler.WorldScale : 1f;
                // The eased time is spread over the segments. With 4 points and an eased value of
                // 0.5, along is 1.5, so the pose lies halfway between points 1 and 2.
                float along = animationAsset.movementEasing.Evaluate(t) * (points.Length - 1);
                // Clamping keeps curves that ease outside 0 to 1 on the path. An eased value of
                // 1.2 with 4 points gives along 3.6, index 3 and next 3, so the pose is the last
                // point.
                int index = Mathf.Clamp(Mathf.FloorToInt(along), 0, points.Length - 1);
                int next = Mathf.Min(index + 1, points.Length - 1);
                // Only the offset between points is scaled; origin is already in local units.
                transform.localPosition = origin + Vector3.Lerp(points[index], points[next], along - index) * scale;
            }

            if (spriteRenderer != null)
            {
                Color color = spriteRenderer.color;
                // Only the alpha changes; the renderer's red, green and blue are kept.
                color.a = Mathf.Lerp(animationAsset.alphaFrom, animationAsset.alphaTo, animationAsset.alphaEasing.Evaluate(t));
                spriteRenderer.color = color;
            }
        }
    }
}
