/*
 * Tracks which interactables lie within the player's capsule trigger and picks the closest one as
 * CurrentInteractable, raising typed enter and exit events when that choice changes. Triggers add
 * and remove candidates through messages named OnEnterDoor, OnExitDoor and similar, each gated by
 * an include flag. Interactables that are destroyed or unloaded are dropped through
 * OnInteractableDestroyed, OnTaskRemoved and OnEnemySquadUnloaded. The choice is recomputed on
 * each such change and on every physics step, and a task actor that wins is replaced by the
 * collider that stands for its task on the map.
 */
using System.Collections.Generic;

using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.UI;

using UnityEngine;

namespace Peltetix.SRRW.Graphics {
    public class MapInteractor : GameMonoBehaviour
    {
        /// <summary>
        /// Higher values win when two candidates are exactly the same distance away; see
        /// TieBreaker.
        /// </summary>
        public const int INTERACTABLE_PRIORITY_TASK = 0;
        public const int INTERACTABLE_PRIORITY_DOOR = 1;
        public const int INTERACTABLE_PRIORITY_SQUAD = 2;
        public const int INTERACTABLE_PRIORITY_MERCHANT = 3;
    
        [SerializeField] private CapsuleCollider capsuleCollider;
        /// <summary>
        /// Each flag turns on handling for one kind of interactable; with a flag off, enter and
        /// exit messages for that kind are ignored.
        /// </summary>
        [Space] [SerializeField] private bool includeDoorColliders;
        [SerializeField] private bool includeTaskPointColliders;
        [SerializeField] private bool includeTaskMapActors;
        [SerializeField] private bool includeSquadMapActors;
    
        public delegate void InteractableDestroyedHandler(IPlayerInteractable interactable);
        /// <summary>
        /// Candidates currently in range; this interactor is subscribed to each entry's
        /// OnInteractableDestroyed, so removing an entry must also unsubscribe.
        /// </summary>
        protected HashSet<IPlayerInteractable> currentInteractables = new HashSet<IPlayerInteractable>();
    
        protected IPlayerInteractable currentInteractable;
    
        /// <summary>
        /// Every event starts with an empty handler, so the setter can raise them without null
        /// checks.
        /// </summary>
        public event System.Action<MapDoorCollider> OnEnterMapDoor = (mapDoorCollider) => { };
        public event System.Action<MapDoorCollider> OnExitMapDoor = (mapDoorCollider) => { };
        
        public event System.Action<MapTaskPointCollider> OnEnterMapTaskPoint = (mapTaskPointCollider) => { };
        public event System.Action<MapTaskPointCollider> OnExitMapTaskPoint = (mapTaskPointCollider) => { };
    
        public event System.Action<TaskMapActor> OnEnterTask = (taskMapActor) => { };
        public event System.Action<TaskMapActor> OnExitTask = (taskMapActor) => { };
    
        public event System.Action<SquadMapActor> OnEnterSquad = (squadActor) => { };
        public event System.Action<SquadMapActor> OnExitSquad = (squadActor) => { };
    
        public event System.Action<MerchantActor> OnEnterMerchant = (merchantActor) => { };
        public event System.Action<MerchantActor> OnExitMerchant = (merchantActor) => { };
    
        private Transform cachedTransform;
        private Transform cachedCapsuleColliderTransform;
    
        /// <summary>
        /// Fetched lazily on first use and kept afterwards.
        /// </summary>
        public Transform CachedTransform => this.cachedTransform == null ? this.cachedTransform = this.transform : this.cachedTransform;
        public Transform CachedCapsuleColliderTransform => this.cachedCapsuleColliderTransform == null ? this.cachedCapsuleColliderTransform = this.capsuleCollider.transform : this.cachedCapsuleColliderTransform;
        public Vector3 ColliderPosition => this.CachedCapsuleColliderTransform.TransformPoint(this.capsuleCollider.center);
        
        /// <summary>
        /// The setter raises an exit event for the old value and then an enter event for the new
        /// one without comparing them; RecalculateClosestInteractable makes that comparison before
        /// assigning.
        /// </summary>
        public IPlayerInteractable CurrentInteractable
        {
            get => currentInteractable;
            private set
            {
                var cachedInteractable = currentInteractable;
                // Cleared before the exit event, so exit handlers that read CurrentInteractable
                // see null.
                currentInteractable = null;
    
                if (cachedInteractable != null)
                {
                    // Type checks run in this order and only the first match raises an event; a
                    // type outside this list raises nothing.
                    if (cachedInteractable is MapDoorCollider)
                    {
                        this.OnExitMapDoor((cachedInteractable as MapDoorCollider));
                    }
                    else if (cachedInteractable is MapTaskPointCollider)
                    {
                        this.OnExitMapTaskPoint((cachedInteractable as MapTaskPointCollider));
                    }
                    else if (cachedInteractable is TaskMapActor)
                    {
                        this.OnExitTask((cachedInteractable as TaskMapActor));
                    }
                    
                    else if (cachedInteractable is MerchantActor)
                    {
                        this.OnExitMerchant((cachedInteractable as MerchantActor));
                    }
                    else if (cachedInteractable is SquadMapActor)
                    {
                        this.OnExitSquad((cachedInteractable as SquadMapActor));
                    }
                }
                    
                currentInteractable = value;
    
                if (currentInteractable != null)
                {
                    if (this.currentInteractable is MapDoorCollider)
                    {
                        this.OnEnterMapDoor((this.currentInteractable as MapDoorCollider));
                    }
                    else if (this.currentInteractable is MapTaskPointCollider)
                    {
                        this.OnEnterMapTaskPoint((currentInteractable as MapTaskPointCollider));
                    }
                    else if (this.currentInteractable is TaskMapActor)
                    {
                        this.OnEnterTask((this.currentInteractable as TaskMapActor));
                    }
                    
                    else if (this.currentInteractable is MerchantActor)
                    {
                        this.OnEnterMerchant((this.currentInteractable as MerchantActor));
                    }
                    else if (this.currentInteractable is SquadMapActor)
                    {
                        this.OnEnterSquad((this.currentInteractable as SquadMapActor));
                    }
                }
            }
        }
    
        /// <summary>
        /// Disabling empties the candidate set and recalculates, which sets CurrentInteractable to
        /// null and fires its exit event; enabling only turns the capsule back on.
        /// </summary>
        public void ToggleInteraction(bool toggle)
        {
            this.capsuleCollider.enabled = toggle;
    
            if (!toggle)
            {
                foreach (var interactable in this.currentInteractables)
                {
                    interactable.OnInteractableDestroyed -= this.OnInteractableDestroyed;
                }
                this.currentInteractables.Clear();
                
                this.RecalculateClosestInteractable();
            }
        }
    
        public void OnTaskRemoved(TaskMapActor taskMapActor)
        {
            // Acts only on actors still tracked, so a repeated call, or a call for an actor that
            // never entered, changes nothing.
            if (this.includeTaskMapActors && this.currentInteractables.Contains(taskMapActor))
            {
                this.currentInteractables.Remove(taskMapActor);
                taskMapActor.OnInteractableDestroyed -= this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
    
        public void OnEnemySquadUnloaded(SquadMapActor enemySquadActor)
        {
            if (this.includeSquadMapActors && this.currentInteractables.Contains(enemySquadActor))
            {
                this.currentInteractables.Remove(enemySquadActor);
                enemySquadActor.OnInteractableDestroyed -= this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
    
        /// <summary>
        /// Unsubscribes and empties the set but does not recalculate, so CurrentInteractable keeps
        /// its value and no exit event fires until the next recalculation.
        /// </summary>
        private void OnDisable()
        {
            foreach (var interactable in this.currentInteractables)
            {
                interactable.OnInteractableDestroyed -= this.OnInteractableDestroyed;
            }
            
            this.currentInteractables.Clear();
        }
    
        /// <summary>
        /// Polled every physics step because positions change without any trigger event.
        /// </summary>
        private void FixedUpdate()
        {
            this.RecalculateClosestInteractable();
        }
        
        /// <summary>
        /// Picks the candidate nearest the capsule centre, assigns it if it differs from the
        /// current one, and returns whether it changed. Example: a door at squared distance 4 and a
        /// task point at 9 give the door; if both were at 4, the door still wins because its
        /// priority 1 beats 0, whichever is seen first. An empty set yields null.
        /// </summary>
        private bool RecalculateClosestInteractable()
        {
            var closestDst = float.MaxValue;
            IPlayerInteractable closestInteractable = null;
            
            var colliderPosition = this.ColliderPosition;
            
            foreach (var interactable in this.currentInteractables)
            {
                // Squared distances keep the same ordering without a square root.
                var newDst = (interactable.ColliderPosition - colliderPosition).sqrMagnitude;
                if (newDst < closestDst)
                {
                    closestDst = newDst;
                    closestInteractable = interactable;
                }
                else if (newDst == closestDst)
                {
                    closestInteractable = TieBreaker(closestInteractable, interactable);
                }
            }
            
            if (closestInteractable is TaskMapActor)
            {
                // A winning task actor is swapped for its map collider, which becomes
                // CurrentInteractable even though it may not be in the candidate set; the distance
                // comparison used the actor's own position.
                closestInteractable = GetInteractableFromTaskMapActor(closestInteractable as TaskMapActor);
            }
            
            if (this.CurrentInteractable != closestInteractable)
            {
                CurrentInteractable = closestInteractable;
                
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// With equal priority the earlier candidate in HashSet enumeration order stays, and that
        /// order is not defined.
        /// </summary>
        private IPlayerInteractable TieBreaker(IPlayerInteractable current, IPlayerInteractable next)
        {
            if (next.Priority > current.Priority)
            {
                return next;
            }
            
            return current;
        }
        
        /// <summary>
        /// Maps a task actor to the interactable for its task: the area's core point for core
        /// tasks, the area task point with the task's reference ID for area tasks, the door
        /// collider of the task's door for door tasks, and the parent task's point for layer tasks.
        /// Any other type returns null, which leaves no current interactable.
        /// </summary>
        private IPlayerInteractable GetInteractableFromTaskMapActor(TaskMapActor taskMapActor)
        {
            switch (taskMapActor.Task.MapTaskData.Type)
            {
                case MapTask.TaskType.Core:
                    return MapController.CurrentMapComposition.GetArea(taskMapActor.Task.MapArea.ID).corePoint.collider;
                case MapTask.TaskType.Area:
                    return MapController.CurrentMapComposition.GetArea(taskMapActor.Task.MapArea.ID).taskPointsByReferenceID[taskMapActor.Task.ReferenceID].collider;
                case MapTask.TaskType.Door:
                    return MapController.CurrentMapComposition.GetArea(taskMapActor.Task.MapDoor.MapArea.ID).doorCollidersByReferenceID[taskMapActor.Task.MapDoor.ReferenceID];
                case MapTask.TaskType.Layer:
                    return MapController.CurrentMapComposition.GetArea(taskMapActor.Task.MapParentTask.MapArea.ID).taskPointsByReferenceID[taskMapActor.Task.MapParentTask.ReferenceID].collider;
            }
            
            return null;
        }
    
        /// <summary>
        /// Reached by name through SendMessage from MapDoorCollider triggers, so this component
        /// must sit on the GameObject that owns the entering collider.
        /// </summary>
        private void OnEnterDoor(MapDoorCollider doorCollider)
        {
            if (this.includeDoorColliders)
            {
                this.currentInteractables.Add(doorCollider);
                doorCollider.OnInteractableDestroyed += this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
        
        /// <summary>
        /// Exit mirrors enter by removing the candidate, unsubscribing and recalculating; the same
        /// pattern repeats below for task points, task actors and squad actors.
        /// </summary>
        private void OnExitDoor(MapDoorCollider doorCollider)
        {
            if (this.includeDoorColliders)
            {
                this.currentInteractables.Remove(doorCollider);
                doorCollider.OnInteractableDestroyed -= this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
        
        private void OnEnterTaskPoint(MapTaskPointCollider taskPointCollider)
        {
            if (this.includeTaskPointColliders)
            {
                this.currentInteractables.Add(taskPointCollider);
                taskPointCollider.OnInteractableDestroyed += this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
        
        private void OnExitTaskPoint(MapTaskPointCollider taskPointCollider)
        {
            if (this.includeTaskPointColliders)
            {
                this.currentInteractables.Remove(taskPointCollider);
                taskPointCollider.OnInteractableDestroyed -= this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
    
        private void OnEnterTaskActor(TaskMapActor taskMapActor)
        {
            if (this.includeTaskMapActors)
            {
                this.currentInteractables.Add(taskMapActor);
                taskMapActor.OnInteractableDestroyed += this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
        
        private void OnExitTaskActor(TaskMapActor taskMapActor)
        {
            if (this.includeTaskMapActors)
            {
                this.currentInteractables.Remove(taskMapActor);
                taskMapActor.OnInteractableDestroyed -= this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
        
        private void OnEnterActor(SquadMapActor squadMapActor)
        {
            if (this.includeSquadMapActors)
            {
                this.currentInteractables.Add(squadMapActor);
                squadMapActor.OnInteractableDestroyed += this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
        
        private void OnExitActor(SquadMapActor squadMapActor)
        {
            if (this.includeSquadMapActors)
            {
                this.currentInteractables.Remove(squadMapActor);
                squadMapActor.OnInteractableDestroyed -= this.OnInteractableDestroyed;
                this.RecalculateClosestInteractable();
            }
        }
        
        private void OnInteractableDestroyed(IPlayerInteractable interactable)
        {
            // The Contains check ignores events from interactables that have already been dropped.
            if (this.currentInteractables.Contains(interactable))
            {
                this.currentInteractables.Remove(interactable);
                interactable.OnInteractableDestroyed -= this.OnInteractableDestroyed;
                
                this.RecalculateClosestInteractable();
            }
        }
    }
}
