/*
 * Drives the hardware cursor from a small state machine, mapping each state to an animation
 * assigned in the inspector and playing it frame by frame in Update. SetState records the previous
 * state, so one level of revert is possible, and restarts the animation clock. The SystemDefault
 * state clears the custom cursor and stops Update from touching it.
 */
using UnityEngine;
using UnityEngine.Assertions;

namespace Peltetix.SRRW.UI
{
    public class CursorController : GameMonoBehaviour
    {
        public enum State {
            SystemDefault,
            CanTravel,
            CannotTravel,
            CanInteract,
            CanInspect,
            CanEnterDoor,
            CombatCanInspect,
            IsDragging,
        }

        /// <summary>
        /// Starts as SystemDefault, the enum's default value, so setting SystemDefault before any
        /// other state does nothing.
        /// </summary>
        public State CurrentState { get; private set; }

        [SerializeField]
        private CursorAnimation canTravel;

        [SerializeField]
        private CursorAnimation cannotTravel;

        [SerializeField]
        private CursorAnimation canInteract;

        [SerializeField]
        private CursorAnimation canInspect;

        [SerializeField]
        private CursorAnimation canEnterDoor;

        [SerializeField]
        private CursorAnimation combatCanInspect;

        [SerializeField]
        private CursorAnimation isDragging;

        private CursorAnimation targetAnimation;
        private float currentAnimationTime;
        /// <summary>
        /// Lets an animation with one texture be applied once per state change instead of every
        /// frame.
        /// </summary>
        private bool isSingleFrameAnimationSet;

        private State previousState;

        /// <summary>
        /// Only toggles visibility; the current state and animation are left as they are.
        /// </summary>
        public void EnableCursor(bool doEnable)
        {
            Cursor.visible = doEnable;
        }

        /// <summary>
        /// Setting the current state again is ignored, which keeps a running animation from
        /// restarting whenever a caller repeats the same state.
        /// </summary>
        public void SetState(State state)
        {
            if (this.CurrentState == state)
            {
                return;
            }

            previousState = this.CurrentState;
            this.CurrentState = state;

            switch(this.CurrentState)
            {
                case State.CanTravel:
                    this.targetAnimation = this.canTravel;
                    break;

                case State.CannotTravel:
                    this.targetAnimation = this.cannotTravel;
                    break;

                case State.CanInteract:
                    this.targetAnimation = this.canInteract;
                    break;

                case State.CanInspect:
                    this.targetAnimation = this.canInspect;
                    break;

                case State.CanEnterDoor:
                    this.targetAnimation = this.canEnterDoor;
                    break;

                case State.CombatCanInspect:
                    this.targetAnimation = this.combatCanInspect;
                    break;

                case State.IsDragging:
                    this.targetAnimation = this.isDragging;
                    break;

                default:
                    // NOTE: the SystemDefault state is empty and is the
                    // "do-nothing" case
                    this.targetAnimation = null;
                    Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                    break;
            }

            this.currentAnimationTime = 0.0f;
            this.isSingleFrameAnimationSet = false;
        }

        /// <summary>
        /// Only one level is kept: after A changes to B, reverting gives A and records B, so a
        /// second revert returns to B.
        /// </summary>
        public void RevertToPreviousState()
        {
            SetState(previousState);
        }

        private void Update()
        {
            if (this.targetAnimation == null)
            {
                return;
            }

            // NOTE: we could choose to just always run the calculation instead
            // of the `if` check, however that would result in two lines running
            // at all times even for a single frame animation. To prevent this
            // we just have our own `if` check, since a single frame animation
            // is more common by comparison to something like an animated mouse
            if (this.targetAnimation.textures.Length > 1)
            {
                // Picks the frame from elapsed time; for example, at 10 fps with 3 textures and
                // 0.35 s elapsed, 3.5 % 3 = 0.5, which truncates to frame 0.
                int index = (int)(this.currentAnimationTime * this.targetAnimation.fps % this.targetAnimation.textures.Length);
                // Keeps the array access in range by wrapping any index at or past the end to
                // frame 0.
                if (index >= this.targetAnimation.textures.Length)
                {
                    index = 0;
                }

                Cursor.SetCursor(this.targetAnimation.textures[index], this.targetAnimation.hotspot, CursorMode.Auto);

                // The clock advances after the frame is set, so the first frame is shown at time
                // zero.
                this.currentAnimationTime += Time.deltaTime;
            }
            else if (this.targetAnimation.textures.Length == 1 && !this.isSingleFrameAnimationSet)
            {
                // Applied only once per state change; an animation with no textures matches
                // neither branch and leaves the cursor as it was.
                Cursor.SetCursor(this.targetAnimation.textures[0], this.targetAnimation.hotspot, CursorMode.Auto);
                this.isSingleFrameAnimationSet = true;
            }
        }
    }
}
