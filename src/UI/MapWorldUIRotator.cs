/*
 * Each frame copies a shared camera rotation onto this object so that world-space UI faces the
 * same way as the camera.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapWorldUIRotator : GameMonoBehaviour
    {
        /// <summary>
        /// Static and shared by every instance, so it must be set before any instance updates.
        /// </summary>
        public static Transform cameraTransform;

        private Transform cachedTransform;

        private void Start()
        {
            cachedTransform = transform;
        }

        private void Update()
        {
            cachedTransform.rotation = cameraTransform.rotation;
        }
    }
}
