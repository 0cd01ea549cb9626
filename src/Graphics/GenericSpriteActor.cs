using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Represents a generic sprite actor.
    /// </summary>
    public class GenericSpriteActor : MapActor, IPooledObject
    {
        /// <summary>
        /// Sets material for the renderer.
        /// </summary>
        public void SetMaterial(Material material)
        {
            // Assigns the shared material directly, with no per-renderer material instance.
            cachedSpriteRenderer.sharedMaterial = material;
        }

        /// <summary>
        /// No-op overrides: this actor never creates or clears a collider.
        /// </summary>
        protected override void SetCollider(Rect spriteRect, Rect collisionRect, Vector2 pivot) { }

        protected override void ClearCollider() { }

        /// <summary>
        /// Sets visibility via setting active.
        /// </summary>
        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
