/*
 * Moves an object in the opposite direction to a shared camera focal point, scaled by
 * parallaxFactor. Each LateUpdate first removes the shift applied last time, so shifts never build
 * up. The new shift is offset times parallaxFactor, in the opposite direction. For example, with a
 * factor of 0.5 and the focal point 10 units to the right, the object sits 5 units to the left.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapParallaxController : GameMonoBehaviour
    {
        /// <summary>
        /// Static and shared by every instance. It must be assigned before the first LateUpdate.
        /// </summary>
        public static Transform cameraFocalPoint;
        public float parallaxFactor;
        private Transform cachedTransform;
        private Vector2 initialPosition;
        private Vector2 parallaxPosition;

        void Start()
        {
            cachedTransform = GetComponent<Transform>();
            initialPosition = cachedTransform.position;
            parallaxPosition = initialPosition;
        }

        private void LateUpdate()
        {
            // The casts to Vector3 carry a z of zero, so the shift never changes the object's
            // depth.
            cachedTransform.position -= (Vector3)(parallaxPosition - initialPosition);
            var offset = (Vector2)cameraFocalPoint.position - initialPosition;
            parallaxPosition = initialPosition * (1 - parallaxFactor) + (initialPosition - offset) * parallaxFactor;
            cachedTransform.position += (Vector3)(parallaxPosition - initialPosition);
        }
    }
}
