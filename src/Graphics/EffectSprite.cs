using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Short lived effect sprite.
    /// </summary>
    public class EffectSprite : MonoBehaviour, ISortedSprite
    {
        [SerializeField]
        private Transform cachedTransform;

        [SerializeField]
        private Transform cachedSpriteTransform;

        [SerializeField]
        private SpriteRenderer spriteRenderer;

        [Header("Materials")]
        public Material normalMaterial;
        public Material noClippingMaterial;
        public Material unlitMaterial;

        private Vector2 currentPivot;

        private int sortingOffset;

        /// <summary>
        /// Entry identifier.
        /// </summary>
        public string ID
        {
            get; set;
        }

        /// <summary>
        /// Sets whate sprite is displayed and at what pivot.
        /// </summary>
        public void SetFrame(Sprite sprite, Vector2 pivot)
        {
            // The sprite must be set before the pivot, because SetPivot reads the sprite's rect.
            spriteRenderer.sprite = sprite;
            SetPivot(pivot);
        }

        /// <summary>
        /// Sets sorting offset which is added to the main sorting order of the sprite in the scene.
        /// </summary>
        public void SetSortingOffset(int sortingOffset)
        {
            this.sortingOffset = sortingOffset;
        }

        /// <summary>
        /// Sets sprite renderer material.
        /// </summary>
        public void SetMaterial(Material material)
        {
            spriteRenderer.sharedMaterial = material;
        }

        private void SetPivot(Vector2 pivot)
        {
            currentPivot = pivot;
            // Without a sprite, only the pivot is stored, and it takes effect at the next
            // SetFrame. The offset is half the sprite size times the pivot, scaled by localScale.x
            // on both axes. Example: 64 px wide at 32 ppu is 2 units, so pivot.x 1 moves the
            // sprite 1 unit left.
            if (spriteRenderer.sprite != null)
            {
                Rect rect = spriteRenderer.sprite.rect;
                float ppu = spriteRenderer.sprite.pixelsPerUnit;
                cachedSpriteTransform.localPosition = -new Vector3(rect.width / ppu * currentPivot.x * .5f, rect.height / ppu * currentPivot.y * .5f, 0f) * cachedSpriteTransform.localScale.x;
            }
        }

        Transform ISortedSprite.Transform
        {
            get
            {
                return cachedSpriteTransform;
            }
        }

        bool ISortedSprite.Visible
        {
            get
            {
                // Counts as visible only when the renderer is enabled and its object is active in
                // the hierarchy.
                return spriteRenderer.enabled && spriteRenderer.gameObject.activeInHierarchy;
            }
        }

        int ISortedSprite.SortingOrder
        {
            set
            {
                // The order from the sorter plus this sprite's own offset.
                spriteRenderer.sortingOrder = value + sortingOffset;
            }
        }
    }
}
