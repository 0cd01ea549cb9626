using UnityEngine;

namespace Peltetix.SRRW
{
    /// <summary>
    /// Sorts a sprite seen from above (the map): the lower its pivot lies on the map, the nearer the camera it is drawn.
    /// </summary>
    [RequireComponent(typeof(Renderer))]
    public class OverheadSorter : MonoBehaviour
    {
        private const float SORTING_ORDER_PER_UNIT = 100f;

        [SerializeField]
        private Transform pivot;

        private Renderer cachedRenderer;

        public Transform Pivot
        {
            get => pivot;
            set => pivot = value;
        }

        public void ForceSort()
        {
            if (cachedRenderer == null)
            {
                cachedRenderer = GetComponent<Renderer>();
            }

            if (cachedRenderer == null)
            {
                return;
            }

            Vector3 position = (pivot != null ? pivot : transform).position;
            // For example, a pivot at y = 1.234 gets order -123. Higher pivots draw behind lower
            // ones, with a step of 0.01 units.
            cachedRenderer.sortingOrder = -Mathf.RoundToInt(position.y * SORTING_ORDER_PER_UNIT);
        }

        /// <summary>
        /// LateUpdate sorts after the movement done in Update has been applied.
        /// </summary>
        private void LateUpdate()
        {
            ForceSort();
        }
    }
}
