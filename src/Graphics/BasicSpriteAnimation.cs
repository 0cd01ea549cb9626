/*
 * Plays a looping frame animation from a SpriteAnimationAsset on a SpriteRenderer, and exposes the
 * root transform, the sprite transform's scale and the sprite color. Assigning the asset,
 * including the self-assignment in Awake, caches the frame count, resets the clock and shows frame
 * 0. Update then derives the frame from elapsed time each tick, and every frame change offsets the
 * sprite transform from the asset's pivot. OnValidate fills missing references in the editor,
 * finding the renderer before the sprite transform that is taken from it.
 */
using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Basic animation player.
    /// </summary>
    public class BasicSpriteAnimation : MonoBehaviour, IPooledObject
    {
        [SerializeField]
        private Transform cachedTransform;

        [SerializeField]
        private Transform cachedSpriteTransform;

        [SerializeField]
        private SpriteRenderer spriteRenderer;

        [SerializeField]
        private SpriteAnimationAsset spriteAnimation;

        [SerializeField]
        private Vector2 pivotOffset;

        [SerializeField]
        private int sortingOffset;

        /// <summary>
        /// Seconds since the last asset assignment. The time keeps growing, and Update wraps the
        /// frame index modulo currentAnimationFrameCount instead of wrapping the time.
        /// </summary>
        private float currentAnimationTime;
        private int currentAnimationFrameCount;

        /// <summary>
        /// Returns or sets local position.
        /// </summary>
        public Vector3 LocalPosition
        {
            get
            {
                return cachedTransform.localPosition;
            }
            set
            {
                cachedTransform.localPosition = value;
            }
        }

        /// <summary>
        /// Returns or sets local rotation.
        /// </summary>
        public Quaternion LocalRotation
        {
            get
            {
                return cachedTransform.localRotation;
            }
            set
            {
                cachedTransform.localRotation = value;
            }
        }

        /// <summary>
        /// Returns or sets local scale.
        /// </summary>
        public Vector3 LocalScale
        {
            get
            {
                return cachedSpriteTransform.localScale;
            }
            set
            {
                cachedSpriteTransform.localScale = value;
            }
        }

        /// <summary>
        /// Returns or sets sprite color.
        /// </summary>
        public Color Color
        {
            get
            {
                return spriteRenderer.color;
            }
            set
            {
                spriteRenderer.color = value;
            }
        }

        /// <summary>
        /// Returns or sets sprite animation asset.
        /// </summary>
        public SpriteAnimationAsset SpriteAnimation
        {
            get
            {
                return spriteAnimation;
            }
            set
            {
                spriteAnimation = value;
                // A null asset keeps the old frame count and clock; RefreshSpriteRenderer then
                // clears the sprite, and Update skips because of its null check.
                if (spriteAnimation != null)
                {
                    currentAnimationFrameCount = spriteAnimation.frames.Count;
                    currentAnimationTime = 0;
                }
                RefreshSpriteRenderer();
            }
        }

        private void RefreshSpriteRenderer()
        {
            if (spriteAnimation != null && spriteAnimation.frames.Count > 0)
            {
                SetFrame(0);
            }
            else
            {
                spriteRenderer.sprite = null;
            }
        }

        private void SetFrame(int frame)
        {
            spriteRenderer.sprite = spriteAnimation.frames[frame];
            if (spriteRenderer.sprite != null)
            {
                Vector2 pivot = spriteAnimation.pivot;
                Rect rect = spriteRenderer.sprite.rect;
                float ppu = spriteRenderer.sprite.pixelsPerUnit;
                // Shifts the sprite against the pivot, measured in half sprite sizes, plus
                // pivotOffset, then scaled by the x scale. Example: a 64x32 pixel sprite at 32
                // pixels per unit is 2x1 units, so pivot (1, 0) with zero offset and scale 1 gives
                // a local position of (-1, 0, 0).
                cachedSpriteTransform.localPosition = -new Vector3(rect.width / ppu * pivot.x * .5f + pivotOffset.x, rect.height / ppu * pivot.y * .5f + pivotOffset.y, 0f) * cachedSpriteTransform.localScale.x;
            }
        }

        private void Awake()
        {
            // Runs the setter on the serialized asset so the frame count and first frame are ready
            // before the first Update.
            SpriteAnimation = spriteAnimation;
        }

        private void Update()
        {
            if (spriteAnimation != null && currentAnimationFrameCount > 0)
            {
                // The frame is taken from the time before this tick's delta is added. Example:
                // 1.25 s at 8 fps with 4 frames gives 10 % 4 = 2, so frame 2.
                int frame = (int)((currentAnimationTime * spriteAnimation.fps) % currentAnimationFrameCount);
                SetFrame(frame);
                currentAnimationTime += Time.deltaTime;
            }
        }

        private void OnValidate()
        {
            if (cachedTransform == null)
            {
                cachedTransform = transform;
            }
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }
            // Relies on spriteRenderer having been found above, since the sprite transform is the
            // renderer's own transform.
            if (cachedSpriteTransform == null)
            {
                cachedSpriteTransform = spriteRenderer.transform;
            }

            RefreshSpriteRenderer();
        }

        /// <summary>
        /// Sets visibility via setting active.
        /// </summary>
        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
