/*
 * Trigger proxy for a MapTaskPoint. When another collider enters or leaves the trigger, it sends
 * that object OnEnterTaskPoint or OnExitTaskPoint with itself as the argument, but only when the
 * point has something to interact with. It also answers overlap queries and notifies
 * OnInteractableDestroyed subscribers when it is destroyed.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Peltetix.SRRW.Graphics
{
    public class MapTaskPointCollider : MonoBehaviour, IPlayerInteractable
    {
        public MapTaskPoint taskPoint;

        public SphereCollider sphereCollider;

        int IPlayerInteractable.Priority
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// World-space centre of the sphere, including its local center offset; Vector3.zero when
        /// no sphere is assigned.
        /// </summary>
        public Vector3 ColliderPosition
        {
            get
            {
                if (sphereCollider != null)
                {
                    return sphereCollider.transform.TransformPoint(sphereCollider.center);
                }
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Tests a sphere at the collider transform's position using the radius as set on the
        /// component, and returns true if any hit belongs to the given object.
        /// </summary>
        public bool IsOverlappingObject(GameObject other)
        {
            Collider[] hitColliders = Physics.OverlapSphere(sphereCollider.transform.position, sphereCollider.radius);

            foreach (var collider in hitColliders)
            {
                if (collider.gameObject == other)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnTriggerEnter(Collider other)
        {
            // Because && binds tighter than ||, the message is sent once if there is a visible
            // area task, an adversary rank, or any building type other than None.
            if (taskPoint.AreaTask != null && !taskPoint.AreaTask.Hidden ||
                taskPoint.AdversaryHierarchyRank != null ||
                taskPoint.BuildingType != RebelBuildingData.UIBuildingType.None)
            {
                other.SendMessage("OnEnterTaskPoint", this, SendMessageOptions.DontRequireReceiver);
            }
            else
            {
                // Otherwise one message is sent per visible core task, so two visible core tasks
                // produce two OnEnterTaskPoint calls.
                foreach (var coreTask in taskPoint.CoreTasks)
                {
                    if (!coreTask.Hidden)
                    {
                        other.SendMessage("OnEnterTaskPoint", this, SendMessageOptions.DontRequireReceiver);
                    }
                }
            }
        }

        private void OnTriggerExit(Collider other)
        {
            // Uses the same test as OnTriggerEnter, so exits match enters as long as the point's
            // state has not changed in between.
            if (taskPoint.AreaTask != null && !taskPoint.AreaTask.Hidden ||
                taskPoint.AdversaryHierarchyRank != null || 
                taskPoint.BuildingType != RebelBuildingData.UIBuildingType.None)
            {
                other.SendMessage("OnExitTaskPoint", this, SendMessageOptions.DontRequireReceiver);
            }
            else
            {
                foreach (var coreTask in taskPoint.CoreTasks)
                {
                    if (!coreTask.Hidden)
                    {
                        other.SendMessage("OnExitTaskPoint", this, SendMessageOptions.DontRequireReceiver);
                    }
                }
            }
        }

        private void OnDestroy()
        {
            OnInteractableDestroyed(this);
        }

        /// <summary>
        /// Starts with an empty handler so raising it in OnDestroy needs no null check.
        /// </summary>
        public event MapInteractor.InteractableDestroyedHandler OnInteractableDestroyed = (a) => { };
    }
}
