/*
 * Sets the camera's orthographic size to a fixed 5.4 on start, when it differs, and moves the
 * camera back along z so that a perspective view frames the same height.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Camera))]
    public class CameraOrthoController : MonoBehaviour
    {
        [SerializeField] protected Camera targetCamera;

        public float TargetOrthoSize => 5.4f;

        private void Start()
        {
            if (targetCamera.orthographicSize != TargetOrthoSize)
            {
                targetCamera.orthographicSize = TargetOrthoSize;
                var position = targetCamera.transform.localPosition;
                // The distance is half the height over tan(half FOV): at 60 degrees, 5.4 / 0.577 ≈
                // 9.35, so z ≈ -9.35.
                position.z = -targetCamera.orthographicSize / Mathf.Tan(targetCamera.fieldOfView * Mathf.Deg2Rad * .5f);
                targetCamera.transform.localPosition = position;
            }
        }

        private void OnValidate()
        {
            targetCamera = GetComponent<Camera>();
        }
    }
}
