/*
 * Offsets an object by a height derived from the shared camera's z position and pitch, then
 * re-sorts any OverheadSorter on it.
 */
using Peltetix.SRRW.Engine;
using SuperTiled2Unity;
using UnityEngine;
namespace Peltetix.SRRW.UI {
    public class MapHeightController : GameMonoBehaviour {
        public static Transform cameraTransform;

        public float heightFactor;

        private Vector3 currentHeight;

        public void RefreshHeight() {
            transform.position -= currentHeight;
            // Uses z·tan(90° − pitch) for the y offset. For example, z −10 at a pitch of 60° gives
            // y ≈ −5.77 before heightFactor. Subtracting the old offset first stops repeated calls
            // from stacking.
            currentHeight = new Vector3(0f, cameraTransform.position.z * Mathf.Tan(Mathf.Deg2Rad * (90f - cameraTransform.rotation.eulerAngles.x)), cameraTransform.position.z) * heightFactor;
            transform.position += currentHeight;
            OverheadSorter component = GetComponent<OverheadSorter>();
            if ((bool)component) {
                component.ForceSort();
            }
        }
    }
}
