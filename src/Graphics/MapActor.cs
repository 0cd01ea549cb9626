/*
 * Animates a map sprite from a list of frames and keeps its logical position, shadows, collider
 * and camera tilt in step with the current animation. ApplyAnimation switches animations: it
 * resets playback, shows the first frame, recomputes the anchor and pivot offsets, and passes the
 * frame rect to the subclass's SetCollider. Update advances playback by scaled time and re-tilts
 * the sprite toward the shared static camera every frame. While a forced animation runs, playback
 * freezes and callers pick frames directly. Any animation requested in the meantime is kept and
 * resumed when forcing ends.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.UI;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Base class of every sprite shown on the map (squads, tasks, merchants, cinematic sprites).
    /// Plays a sprite animation on a tilted sprite and keeps its collider matching the current frame.
    /// </summary>
    public abstract class MapActor : GameMonoBehaviour
    {
        // Set by the map controller (and the map tools) when the map scene starts.
        public static GraphicsScaler mapScaler;
        public static Transform cameraTransform;

        protected Transform cachedTransform => transform;

        [SerializeField]
        protected Transform cachedSpriteTransform;

        [SerializeField]
        protected SpriteRenderer cachedSpriteRenderer;

        [SerializeField]
        protected OverheadSorter overheadSorter;

        [SerializeField]
        protected Transform pivot;

        protected bool tilted = true;
        /// <summary>
        /// Offset between the logical Position and the transform's position, recomputed from the
        /// first frame of each new animation.
        /// </summary>
        protected Vector3 anchor;
        /// <summary>
        /// Multiplies frame time in Update: 2 plays twice as fast, and 0 freezes the current frame.
        /// </summary>
        protected float animationTimeScale = 1f;
        protected MapArea currentMapArea;

        private SpriteAnimationAsset currentAnimation;
        private MapDoodad currentDoodad;
        private float currentAnimationTime;
        private bool reverseAnimation;
        private bool isUI;

        /// <summary>
        /// Animation to restore when forcing ends; SetAnimation overwrites it while forcing is
        /// active.
        /// </summary>
        private SpriteAnimationAsset animationBeforeForcing;
        private bool isForcingAnimation;

        public Transform Transform => cachedTransform;

        public Vector3 Position
        {
            // Adding the anchor back means callers place the anchor point rather than the
            // transform, and the setter also refreshes the sprite's tilt.
            get => cachedTransform.position + anchor;
            set
            {
                cachedTransform.position = value - anchor;
                UpdateSpriteTransform();
            }
        }

        public SpriteAnimationAsset Animation
        {
            get => currentAnimation;
            set => SetAnimation(value, null);
        }

        public void MatchHeightWithActor(MapActor actor)
        {
            Vector3 position = cachedTransform.position;
            position.z = actor.cachedTransform.position.z;
            cachedTransform.position = position;
        }

        public void BeginForcedAnimation(SpriteAnimationAsset spriteAnimation)
        {
            // Only the first Begin saves the animation, so repeated Begins still restore the one
            // that was playing before forcing started.
            if (!isForcingAnimation)
            {
                animationBeforeForcing = currentAnimation;
            }

            isForcingAnimation = true;
            ApplyAnimation(spriteAnimation, false);
        }

        public void UpdateForcedAnimation(int frame)
        {
            if (!isForcingAnimation || currentAnimation == null || currentAnimation.frames.Count == 0)
            {
                return;
            }

            // Out-of-range frames are clamped: with 4 frames, 7 shows frame 3 and -2 shows frame
            // 0.
            ShowFrame(Mathf.Clamp(frame, 0, currentAnimation.frames.Count - 1));
        }

        public void EndForcedAnimation()
        {
            if (!isForcingAnimation)
            {
                return;
            }

            isForcingAnimation = false;
            // Restores the saved animation from its first frame, playing forward, even if it was
            // originally playing reversed.
            ApplyAnimation(animationBeforeForcing, false);
            animationBeforeForcing = null;
        }

        protected void SetUI(bool isUI)
        {
            this.isUI = isUI;

            // UI actors never receive shadows. ApplyAnimation leaves these settings alone while
            // isUI is set, so they persist across animation changes.
            if (cachedSpriteRenderer != null)
            {
                cachedSpriteRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                cachedSpriteRenderer.receiveShadows = !isUI;
            }

            UpdateSpriteTransform();
        }

        protected void SetAnimation(SpriteAnimationAsset spriteAnimation, MapDoodad doodad, bool reverse = false)
        {
            // The previous doodad is killed before any new one is spawned, so this field holds at
            // most one; passing null only removes it.
            if (currentDoodad != null)
            {
                currentDoodad.Kill();
                currentDoodad = null;
            }

            if (doodad != null)
            {
                currentDoodad = Instantiate(doodad, pivot != null ? pivot : cachedTransform);
                if (currentMapArea != null)
                {
                    currentDoodad.ConfigureToArea(currentMapArea);
                }
            }

            if (isForcingAnimation)
            {
                // A cinematic is driving the sprite: resume with this animation once it ends.
                animationBeforeForcing = spriteAnimation;
                return;
            }

            ApplyAnimation(spriteAnimation, reverse);
        }

        protected abstract void SetCollider(Rect spriteRect, Rect collisionRect, Vector2 pivot);

        protected abstract void ClearCollider();

        protected virtual void Update()
        {
            // While forcing, playback time stands still and only UpdateForcedAnimation changes the
            // frame; the tilt is still refreshed every frame.
            if (!isForcingAnimation)
            {
                UpdateAnimation(Time.deltaTime * animationTimeScale);
            }

            UpdateSpriteTransform();
        }

        private void ApplyAnimation(SpriteAnimationAsset spriteAnimation, bool reverse)
        {
            currentAnimation = spriteAnimation;
            currentAnimationTime = 0f;
            reverseAnimation = reverse;

            if (currentAnimation == null || currentAnimation.frames.Count == 0)
            {
                cachedSpriteRenderer.sprite = null;
                if (overheadSorter != null) overheadSorter.enabled = false;
                ClearCollider();
                return;
            }

            if (!isUI)
            {
                cachedSpriteRenderer.shadowCastingMode = currentAnimation.castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                cachedSpriteRenderer.receiveShadows = currentAnimation.receiveShadows;
            }

            tilted = currentAnimation.tilted;

            // Reversed playback starts from the last frame, which matches how UpdateAnimation maps
            // time zero.
            Sprite firstFrame = currentAnimation.frames[reverse ? currentAnimation.frames.Count - 1 : 0];
            cachedSpriteRenderer.sprite = firstFrame;

            if (firstFrame != null)
            {
                Rect spriteRect = firstFrame.rect;
                // Position is read with the old anchor and written back with the new one, so the
                // logical position stays put while the transform moves. For example, a 32x64 frame
                // with animation anchor (0, -1) gives an offset of (0, -32, 0), transformed
                // through the parent when there is one.
                Vector3 position = Position;

                anchor = cachedTransform.parent != null
                    ? cachedTransform.parent.TransformVector(new Vector3(spriteRect.width * currentAnimation.anchor.x * 0.5f, spriteRect.height * currentAnimation.anchor.y * 0.5f, 0f))
                    : new Vector3(spriteRect.width * currentAnimation.anchor.x * 0.5f, spriteRect.height * currentAnimation.anchor.y * 0.5f, 0f);

                if (pivot != null)
                {
                    pivot.localPosition = new Vector3(spriteRect.width * currentAnimation.pivot.x * 0.5f, spriteRect.height * currentAnimation.pivot.y * 0.5f, 0f);
                }

                Position = position;

                if (overheadSorter != null) overheadSorter.enabled = true;
                SetCollider(spriteRect, currentAnimation.collision, currentAnimation.pivot);
            }
            else
            {
                if (overheadSorter != null) overheadSorter.enabled = false;
                ClearCollider();
            }
        }

        private void UpdateAnimation(float deltaTime)
        {
            if (currentAnimation == null || currentAnimation.frames.Count == 0)
            {
                return;
            }

            currentAnimationTime += deltaTime;

            int frameCount = currentAnimation.frames.Count;
            // Frames loop: at 10 fps with 4 frames, time 0.55 gives (int)5.5 = 5 and 5 % 4 = 1,
            // and reversed playback shows 4 - 1 - 1 = 2.
            int frame = (int)(currentAnimationTime * currentAnimation.fps) % frameCount;

            ShowFrame(reverseAnimation ? frameCount - 1 - frame : frame);
        }

        private void ShowFrame(int frame)
        {
            cachedSpriteRenderer.sprite = currentAnimation.frames[frame];

            if (overheadSorter != null)
            {
                // A null frame in the list removes the actor from overhead sorting until a
                // non-null frame appears.
                overheadSorter.enabled = cachedSpriteRenderer.sprite != null;
            }
        }

        private void UpdateSpriteTransform()
        {
            if (cachedSpriteTransform == null)
            {
                return;
            }

            // Resetting the local pose first keeps the rotation from building up across frames.
            cachedSpriteTransform.localPosition = Vector3.zero;
            cachedSpriteTransform.localRotation = Quaternion.identity;

            if (tilted && !isUI && cameraTransform != null && pivot != null)
            {
                // Rotates the sprite through the pivot about the world right axis by the camera's
                // pitch, so a tilted sprite leans with the camera.
                cachedSpriteTransform.RotateAround(pivot.position, Vector3.right, cameraTransform.rotation.eulerAngles.x);
            }
        }
    }
}
