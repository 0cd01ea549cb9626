/*
 * Each frame, copies the assigned target camera's field of view onto this object's own camera.
 */
using UnityEngine;

namespace Peltetix.SRRW {
    [RequireComponent(typeof(Camera))]
    public class SyncToOtherCamera : MonoBehaviour {
        [SerializeField]
        private Camera targetCamera;

        private Camera myCamera;

        /// <summary>
        /// The camera is cached once here, so Update avoids a GetComponent call every frame.
        /// </summary>
        void Awake() {
            myCamera = GetComponent<Camera>();
        }

        void Update() {
            if (targetCamera == null || myCamera == null) {
                return;
            }

            myCamera.fieldOfView = targetCamera.fieldOfView;
        }
    }
}
