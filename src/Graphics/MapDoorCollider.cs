/*
 * Door trigger on a map that links two areas through a MapDoorPath and acts as an interactable for
 * MapInteractor. Its trigger callbacks send enter and exit messages to the GameObject of the other
 * collider. The destination helpers return whatever sits at the path end opposite this collider.
 * OnDestroy raises OnInteractableDestroyed so listeners can drop it, and ToggleZoneExit and
 * ZoneExitAlpha show and fade a pooled zone-exit sprite.
 */
using static Peltetix.SRRW.Engine.Map;

using UnityEngine;

namespace Peltetix.SRRW.Graphics {
    public class MapDoorCollider : MonoBehaviour, IPlayerInteractable
    {
        public string referenceID;
        public string doorColliderID;
        
        public MapDoor Door { get; set; }
        
        public MapDoorPath doorPath;
        
        public SphereCollider sphereCollider;
    
        private GenericPooledObject zoneExit;

        /// <summary>
        /// Reads 0 when no zone-exit sprite is held, and setting it then does nothing.
        /// </summary>
        public float ZoneExitAlpha
        {
            get => this.zoneExit != null ? this.zoneExit.CachedSpriteRenderer.color.a : 0.0f;
            set
            {
                if (this.zoneExit != null)
                {
                    var color = this.zoneExit.CachedSpriteRenderer.color;
                    color.a = value;
                    this.zoneExit.CachedSpriteRenderer.color = color;
                }
            }
        }
        
        /// <summary>
        /// MapInteractor uses this only to break exact distance ties; 1 ranks above tasks and below
        /// squads and merchants.
        /// </summary>
        int IPlayerInteractable.Priority => MapInteractor.INTERACTABLE_PRIORITY_DOOR;

        /// <summary>
        /// World position of the sphere centre, which MapInteractor compares against to find the
        /// nearest interactable.
        /// </summary>
        public Vector3 ColliderPosition => this.sphereCollider.transform.TransformPoint(this.sphereCollider.center);
        
        /// <summary>
        /// Starts with an empty handler so the Invoke in OnDestroy works with no subscribers.
        /// </summary>
        public event MapInteractor.InteractableDestroyedHandler OnInteractableDestroyed = (interactable) => { };
        
        /// <summary>
        /// Returns the area at the path's other end, or null if this collider is neither the path's
        /// start collider nor its end collider.
        /// </summary>
        public MapArea GetDestinationArea() {
            if (this == this.doorPath.startCollider) {
                return this.doorPath.endArea;
            }
            else if (this == this.doorPath.endCollider) {
                return this.doorPath.startArea;
            }
            
            return null;
        }
        
        public string GetDestinationAreaID() {
            if (this == this.doorPath.startCollider) {
                return this.doorPath.endArea.areaID;
            }
            else if (this == this.doorPath.endCollider) {
                return this.doorPath.startArea.areaID;
            }
            
            return null;
        }
        
        public MapDoorCollider GetOtherDoorCollider() {
            if (this == this.doorPath.startCollider) {
                return this.doorPath.endCollider;
            }
            else if (this == this.doorPath.endCollider) {
                return this.doorPath.startCollider;
            }
            
            return null;
        }
        
        public void ToggleZoneExit(bool toggle, ObjectPool zoneExitPool, float scale)
        {
            if (toggle)
            {
                if (this.zoneExit == null)
                {
                    // Obtained only once; turning it on again leaves the existing sprite in place.
                    this.zoneExit = zoneExitPool.Obtain<GenericPooledObject>();
                    
                    this.zoneExit.CachedTransform.position = this.transform.position;
                    // Placed at the door, then shifted 10 units along local x.
                    this.zoneExit.CachedTransform.localPosition += Vector3.right * 10.0f;
                }
            }
            else if (this.zoneExit != null)
            {
                zoneExitPool.Release(this.zoneExit);
                // Cleared so the next toggle on obtains a fresh pooled object.
                this.zoneExit = null;
            }
        }

        public bool IsOverlappingObject(GameObject other)
        {
            // Tests at the collider's transform position with its radius field, not at
            // ColliderPosition.
            var colliders = Physics.OverlapSphere(this.sphereCollider.transform.position, this.sphereCollider.radius);

            foreach (var collider in colliders)
            {
                if (collider.gameObject == other)
                {
                    return true;
                }
            }

            return false;
        }

        void OnTriggerEnter(Collider other)
        {
            // MapInteractor.OnEnterDoor receives this when its GameObject owns the entering
            // collider; objects without that method ignore it.
            other.SendMessage("OnEnterDoor", this, SendMessageOptions.DontRequireReceiver);
        }
        
        void OnTriggerExit(Collider other)
        {
            other.SendMessage("OnExitDoor", this, SendMessageOptions.DontRequireReceiver);
        }
        
        private void OnDestroy() {
            // Lets subscribers such as MapInteractor remove this collider from their candidate
            // sets.
            this.OnInteractableDestroyed.Invoke(this);
        }
    }
}
