/*
 * Shows a map task as an animated sprite with a box collider, and plays its entry, state-change,
 * icon-swap and exit animations. Configure stores the task, hides the sprite and loads the task's
 * icon asset asynchronously. When the icon arrives, a private overload picks the idle or entry
 * animation for the task's state. Later, ChangeState, ChangeIcon and Remove pick a transition from
 * the current state held in currentState and run it as a coroutine. Each coroutine sets
 * IsAnimating while it waits, then settles on an idle animation and refreshes visibility, or
 * destroys the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Engine.Map;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// A map actor for one task that the player's interactor can detect and that reports its own
    /// destruction.
    /// </summary>
    public class TaskMapActor : MapActor, IPlayerInteractable
    {
        /// <summary>
        /// Assigned in the inspector; its center and size are rebuilt from the sprite rects in
        /// SetCollider.
        /// </summary>
        [SerializeField]
        private BoxCollider boxCollider;

        // The task that the player can interact with.
        protected MapTask task;
        public MapTask Task => task;

        /// <summary>
        /// Stays null until the icon load completes, and stays null if the load returned no asset.
        /// </summary>
        protected MapIconAsset mapIconAsset;

        // The current state of the actor.
        protected MapTask.TaskState currentState;

        /// <summary>
        /// Starts with an empty delegate, so OnDestroy can raise it even when nobody has
        /// subscribed.
        /// </summary>
        public event MapInteractor.InteractableDestroyedHandler OnInteractableDestroyed = delegate { };

        /// <summary>
        /// A fixed priority of zero for every task actor.
        /// </summary>
        int IPlayerInteractable.Priority => 0;

        /// <summary>
        /// The collider's center turned into world space, so it follows the actor's transform and
        /// scale.
        /// </summary>
        public Vector3 ColliderPosition => boxCollider.transform.TransformPoint(boxCollider.center);
        public bool IsAnimating { get; private set; }
        /// <summary>
        /// True from Configure until the icon-load callback runs.
        /// </summary>
        public bool IsLoading { get; set; } = false;

        /// <summary>
        /// The sprite renderer is switched off first so nothing shows before the icon is loaded;
        /// the private overload turns it back on through RefreshVisibility.
        /// </summary>
        public void Configure(MapTask task, bool playEntryAnimation, MapArea mapArea)
        {
            this.task = task;
            currentMapArea = mapArea;

            cachedSpriteRenderer.enabled = false;
            IsLoading = true;
            // The load is asynchronous, so the rest of the setup is done in the callback, which
            // may run after this method returns.
            MapIconAssetLoader.Load(gameObject, task.Icon, a =>
            {
                Configure(a, playEntryAnimation);
            });
        }

        private void Configure(MapIconAsset mapIconAsset, bool playEntryAnimation)
        {
            this.mapIconAsset = mapIconAsset;

            IsLoading = false;

            // A missing asset is logged, but state and visibility are still set up, so the actor
            // exists without animations.
            if (mapIconAsset != null)
            {
                SetUI(mapIconAsset.isUI);
            }

            if (mapIconAsset == null)
            {
                Debug.LogErrorFormat("Map Task {0} cannot load its Icon {1}", task.ID, task.Icon);
            }

            // currentState is first set here, so ChangeState and Remove rely on Configure having
            // completed its load.
            currentState = task.State;

            // Set invisible for start animation
            RefreshVisibility(currentState);

            if (mapIconAsset != null)
            {
                // With an entry animation, visibility is set now and refreshed again when the
                // coroutine ends; without one, the idle animation is set directly and then
                // visibility is refreshed.
                if (playEntryAnimation)
                {
                    switch (currentState)
                    {
                        case MapTask.TaskState.Activated:
                            StartCoroutine(TransitionToAnimation(
                                currentState,
                                mapIconAsset.entryToActivated,
                                mapIconAsset.idleActivatedAnimation,
                                mapIconAsset.idleActivatedDoodad));
                            break;
                        case MapTask.TaskState.Deactivated:
                            StartCoroutine(TransitionToAnimation(
                                currentState,
                                mapIconAsset.entryToDeactivated,
                                mapIconAsset.idleDeactivatedAnimation,
                                mapIconAsset.idleDeactivatedDoodad));
                            break;
                        case MapTask.TaskState.Destroyed:
                            StartCoroutine(TransitionToAnimation(
                                currentState,
                                mapIconAsset.entryToDestroyed,
                                mapIconAsset.idleDestroyedAnimation,
                                mapIconAsset.idleDestroyedDoodad));
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (task.State)
                    {
                        case MapTask.TaskState.Activated:
                            SetAnimation(mapIconAsset.idleActivatedAnimation, mapIconAsset.idleActivatedDoodad);
                            break;
                        case MapTask.TaskState.Deactivated:
                            SetAnimation(mapIconAsset.idleDeactivatedAnimation, mapIconAsset.idleDeactivatedDoodad);
                            break;
                        case MapTask.TaskState.Destroyed:
                            SetAnimation(mapIconAsset.idleDestroyedAnimation, mapIconAsset.idleDestroyedDoodad);
                            break;
                    }
                    RefreshVisibility(currentState);
                }
            }

            // The UI tags decide mirroring. The color is black only when exactly one axis is
            // flipped: flipX true and flipY false gives black, while both flipped or neither
            // flipped gives white.
            cachedSpriteRenderer.flipX = task.UITags.Contains(UI.UITags.FLIP_X);
            cachedSpriteRenderer.flipY = task.UITags.Contains(UI.UITags.FLIP_Y);
            cachedSpriteRenderer.color = (cachedSpriteRenderer.flipX != cachedSpriteRenderer.flipY) ?
                                         Color.black : Color.white;
        }

        /// <summary>
        /// Swaps the icon asset and always moves to the activated idle animation, whatever the
        /// current state is.
        /// </summary>
        public void ChangeIcon(MapIconAsset newMapIconAsset, bool playAnimation)
        {
            var oldMapIconAsset = mapIconAsset;
            mapIconAsset = newMapIconAsset;

            SetUI(mapIconAsset.isUI);

            if(playAnimation)
            {
                // The old icon's transition plays first, then the new icon's, then the new idle
                // animation.
                StartCoroutine(TransitionNewIcon(oldMapIconAsset.iconTransitionAsActivated,
                                                 newMapIconAsset.iconTransitionAsActivated,
                                                 newMapIconAsset.idleActivatedAnimation,
                                                 newMapIconAsset.idleActivatedDoodad));
            }
            else
            {
                SetAnimation(newMapIconAsset.idleActivatedAnimation, newMapIconAsset.idleActivatedDoodad);
            }
        }

        /// <summary>
        /// Picks the transition from the pair (currentState, newState). A pair with no branch, such
        /// as a state changing to itself, starts no coroutine, but currentState is still updated at
        /// the end.
        /// </summary>
        public void ChangeState(MapTask.TaskState newState, bool playAnimation = true)
        {
            // A coroutine cannot be started on an inactive object, so a disabled actor always
            // takes the immediate path even when animation is requested.
            if (playAnimation && isActiveAndEnabled)
            {
                switch (currentState)
                {
                    case MapTask.TaskState.Activated:
                        switch (newState)
                        {
                            case MapTask.TaskState.Deactivated:
                                StartCoroutine(TransitionToAnimation(
                                    newState,
                                    mapIconAsset.transitionActivatedToDeactivated,
                                    mapIconAsset.idleDeactivatedAnimation,
                                    mapIconAsset.idleDeactivatedDoodad));
                                break;
                            case MapTask.TaskState.Destroyed:
                                StartCoroutine(TransitionToAnimation(
                                    newState,
                                    mapIconAsset.transitionActivatedToDestroyed,
                                    mapIconAsset.idleDestroyedAnimation,
                                    mapIconAsset.idleDestroyedDoodad));
                                break;
                            default:
                                break;
                        }
                        break;
                    case MapTask.TaskState.Deactivated:
                        switch (newState)
                        {
                            case MapTask.TaskState.Activated:
                                StartCoroutine(TransitionToAnimation(
                                    newState,
                                    mapIconAsset.transitionDeactivatedToActivated,
                                    mapIconAsset.idleActivatedAnimation,
                                    mapIconAsset.idleActivatedDoodad));
                                break;
                            case MapTask.TaskState.Destroyed:
                                StartCoroutine(TransitionToAnimation(
                                    newState,
                                   mapIconAsset.transitionDeactivatedToDestroyed,
                                   mapIconAsset.idleDestroyedAnimation,
                                   mapIconAsset.idleDestroyedDoodad));
                                break;
                            default:
                                break;
                        }
                        break;
                    case MapTask.TaskState.Destroyed:
                        switch (newState)
                        {
                            case MapTask.TaskState.Activated:
                                StartCoroutine(TransitionToAnimation(
                                    newState,
                                    mapIconAsset.transitionDestroyedToActivated,
                                    mapIconAsset.idleActivatedAnimation,
                                    mapIconAsset.idleActivatedDoodad));
                                break;
                            case MapTask.TaskState.Deactivated:
                                StartCoroutine(TransitionToAnimation(
                                    newState,
                                    mapIconAsset.transitionDestroyedToDeactivated,
                                    mapIconAsset.idleDeactivatedAnimation,
                                    mapIconAsset.idleDeactivatedDoodad));
                                break;
                            default:
                                break;
                        }
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (newState)
                {
                    case MapTask.TaskState.Activated:
                        SetAnimation(mapIconAsset.idleActivatedAnimation, mapIconAsset.idleActivatedDoodad);
                        break;
                    case MapTask.TaskState.Deactivated:
                        SetAnimation(mapIconAsset.idleDeactivatedAnimation, mapIconAsset.idleDeactivatedDoodad);
                        break;
                    case MapTask.TaskState.Destroyed:
                        SetAnimation(mapIconAsset.idleDestroyedAnimation, mapIconAsset.idleDestroyedDoodad);
                        break;
                }

                RefreshVisibility(newState);
            }

            // This is set at once, before any transition coroutine finishes, so a second
            // ChangeState call picks its transition from the new state.
            currentState = newState;
        }

        /// <summary>
        /// Destroys the actor, either at once or after the exit animation for the current state. If
        /// currentState is none of the three states while animation is allowed, the object is left
        /// in place.
        /// </summary>
        public void Remove(bool playAnimation)
        {
            if (playAnimation && isActiveAndEnabled)
            {
                switch (currentState)
                {
                    case MapTask.TaskState.Activated:
                        StartCoroutine(PlayExitAnimation(mapIconAsset.exitFromActivated));
                        break;
                    case MapTask.TaskState.Deactivated:
                        StartCoroutine(PlayExitAnimation(mapIconAsset.exitFromDeactivated));
                        break;
                    case MapTask.TaskState.Destroyed:
                        StartCoroutine(PlayExitAnimation(mapIconAsset.exitFromDestroyed));
                        break;
                    default:
                        return;
                }
            }
            else
            {
                Tools.SafeDestroy(gameObject);
            }
        }

        /// <summary>
        /// The collision rect is scaled by the sprite size. For a sprite 100 units wide with
        /// collisionRect x of 0.2 and width of 0.5, the center x is 100 * 0.2 * 0.5 = 10 and the
        /// size x is 50. Depth is zero.
        /// </summary>
        protected override void SetCollider(Rect spriteRect, Rect collisionRect, Vector2 pivot)
        {
            boxCollider.center = new Vector3(spriteRect.width * collisionRect.x * 0.5f, spriteRect.height * collisionRect.y * 0.5f, 0.0f);
            boxCollider.size = new Vector3(spriteRect.width * collisionRect.size.x, spriteRect.height * collisionRect.size.y, 0.0f);
            // A hidden task gets no active collider, although a later RefreshVisibility sets the
            // collider by visibility alone.
            boxCollider.enabled = !task.Hidden;
        }

        protected override void ClearCollider() => boxCollider.enabled = false;

        /// <summary>
        /// Plays an optional one-shot animation, then the idle animation and its doodad, and
        /// applies the target state's visibility last.
        /// </summary>
        private IEnumerator TransitionToAnimation(MapTask.TaskState state,
                                                  SpriteAnimationAsset firstAnimation,
                                                  SpriteAnimationAsset secondAnimation,
                                                  MapDoodad secondDoodad)
        {
            if (firstAnimation != null)
            {
                IsAnimating = true;
                SetAnimation(firstAnimation, null);
                // Wait for the animation to play
                yield return Tools.GetPooledWaitForSeconds(firstAnimation.frames.Count / firstAnimation.fps);
            }

            // This is cleared before the idle animation is set, even when no transition played.
            IsAnimating = false;

            if (secondAnimation != null)
            {
                SetAnimation(secondAnimation, secondDoodad);
            }

            RefreshVisibility(state);
        }

        /// <summary>
        /// Plays the old icon's transition, then the new one, waiting out each. The last visibility
        /// refresh uses the task's live state, not currentState.
        /// </summary>
        private IEnumerator TransitionNewIcon(SpriteAnimationAsset oldTransition, SpriteAnimationAsset newTransition, SpriteAnimationAsset newIdleAnimation, MapDoodad newIdleDoodad)
        {
            if (oldTransition != null)
            {
                IsAnimating = true;
                // The extra true argument is passed only for the outgoing icon's transition.
                SetAnimation(oldTransition, null, true);
                // Wait for the animation to play
                yield return Tools.GetPooledWaitForSeconds(oldTransition.frames.Count / oldTransition.fps);
            }

            if (newTransition != null)
            {
                IsAnimating = true;
                SetAnimation(newTransition, null);
                // Wait for the animation to play
                yield return Tools.GetPooledWaitForSeconds(newTransition.frames.Count / newTransition.fps);
            }

            IsAnimating = false;
            // If the new icon has no idle animation, visibility is not refreshed here.
            if (newIdleAnimation != null)
            {
                SetAnimation(newIdleAnimation, newIdleDoodad);
                RefreshVisibility(task.State);
            }
        }

        /// <summary>
        /// Destruction always follows, whether or not an exit animation exists; without one it
        /// happens on the coroutine's first step.
        /// </summary>
        private IEnumerator PlayExitAnimation(SpriteAnimationAsset exitAnimation)
        {
            if (exitAnimation != null)
            {
                IsAnimating = true;
                SetAnimation(exitAnimation, null);
                yield return Tools.GetPooledWaitForSeconds(exitAnimation.frames.Count / exitAnimation.fps);
            }

            IsAnimating = false;
            Tools.SafeDestroy(gameObject);
        }

        public void RefreshVisibility() => RefreshVisibility(task.State);

        /// <summary>
        /// The actor is visible only when the state is not listed as invisible and chatter
        /// suppression does not apply. A task flagged suppressWithChatter is hidden in every state
        /// while the player profile suppresses map chatter.
        /// </summary>
        private void RefreshVisibility(MapTask.TaskState state)
        {
            bool visibility = !task.MapTaskData.InvisibleStates.Contains(state) &&
                              !(task.MapTaskData.suppressWithChatter && PlayerProfile.GetSuppressMapChatter());
            cachedSpriteRenderer.enabled = visibility;
            // The collider follows the sprite, so an invisible actor cannot be collided with.
            boxCollider.enabled = visibility;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Hidden tasks send no enter or exit messages, even if their collider is enabled.
            if (task.Hidden) return;

            // The message goes to the other collider's object, and DontRequireReceiver keeps this
            // from failing when that object has no handler.
            collision.collider.SendMessage("OnEnterTaskActor", this, SendMessageOptions.DontRequireReceiver);
        }

        private void OnCollisionExit(Collision collision)
        {
            if (task.Hidden) return;

            collision.collider.SendMessage("OnExitTaskActor", this, SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>
        /// Raised on every destruction path, including Remove and the end of the exit animation, so
        /// listeners can drop this interactable.
        /// </summary>
        private void OnDestroy()
        {
            OnInteractableDestroyed(this);
        }
    }
}
