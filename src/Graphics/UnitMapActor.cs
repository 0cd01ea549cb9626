/*
 * A map actor that plays an idle or a travel sprite animation according to State, and faces left
 * or right through the renderer's flipX. It passes a colour palette texture to its material
 * through a property block. The string Configure loads the unit asset through UnitAssetLoader and
 * picks alternative, large or normal map animations in the callback. The other overloads either
 * forward by name or take both animations directly. Every overload that takes a palette sets it
 * before the animations.
 */
using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// A unit walking on the map: idles or travels, facing left or right, drawn with its colour palette.
    /// </summary>
    public class UnitMapActor : MapActor, IPooledObject
    {
        public enum AnimationState
        {
            Idle,
            Moving
        }

        private SpriteAnimationAsset idleAnimation;
        private SpriteAnimationAsset travelAnimation;
        private Texture2D colorPalette;
        private MaterialPropertyBlock materialPropertyBlock;
        /// <summary>
        /// Starts as Idle; RefreshAnimation still falls back to travel when no idle animation is
        /// set.
        /// </summary>
        private AnimationState state = AnimationState.Idle;

        public AnimationState State
        {
            get => state;
            set
            {
                // Setting the current state again does nothing, so the animation is not reapplied.
                if (state != value)
                {
                    state = value;
                    RefreshAnimation();
                }
            }
        }

        public float Direction
        {
            // Reads back as -1 when flipped and +1 otherwise; any negative value written flips the
            // sprite.
            get => cachedSpriteRenderer.flipX ? -1f : 1f;
            set
            {
                cachedSpriteRenderer.flipX = value < 0f;
                // Each set also overwrites the renderer colour: black when facing left, white
                // otherwise.
                cachedSpriteRenderer.color = cachedSpriteRenderer.flipX ? Color.black : Color.white;
            }
        }

        public void Configure(string unitClassDataSprite, Texture2D colorPalette, bool largeMode, string alternativeAnimation = null)
        {
            // The palette is applied before the load, so it holds even if the callback returns
            // early.
            SetColorPalette(colorPalette);

            UnitAssetLoader.Load(gameObject, unitClassDataSprite, unitAsset =>
            {
                // If no asset is loaded, the animations that were set before stay as they are.
                if (unitAsset == null)
                {
                    return;
                }

                UnitAsset.AlternativeMapAnimationMapping alternative;
                // Priority: a named alternative found in the mapping comes first. Next is large
                // mode, but only when a large travel animation exists; a missing large idle then
                // falls back to travel. Otherwise the normal map animations are used.
                if (!string.IsNullOrEmpty(alternativeAnimation) && unitAsset.alternativeMapAnimationMapping != null
                    && unitAsset.alternativeMapAnimationMapping.TryGetValue(alternativeAnimation, out alternative))
                {
                    SetAnimations(alternative.mapIdleSpriteAnimation, alternative.mapTravelSpriteAnimation);
                }
                else if (largeMode && unitAsset.largeMapTravelSpriteAnimation != null)
                {
                    SetAnimations(unitAsset.largeMapIdleSpriteAnimation, unitAsset.largeMapTravelSpriteAnimation);
                }
                else
                {
                    SetAnimations(unitAsset.mapIdleSpriteAnimation, unitAsset.mapTravelSpriteAnimation);
                }
            }, UnitAssetLoader.SubAsset.Map);
        }

        /// <summary>
        /// Configures from a unit asset reference: its map animations are loaded by the asset's name.
        /// </summary>
        public void Configure(UnitAsset unitAsset, Texture2D colorPalette, bool largeMode = false, string alternativeAnimation = null)
        {
            // Only the asset's name is passed on; the asset is then loaded by that name.
            Configure(unitAsset.name, colorPalette, largeMode, alternativeAnimation);
        }

        public void Configure(SpriteAnimationAsset idleSpriteAnimation, SpriteAnimationAsset travelSpriteAnimation, Texture2D colorPalette)
        {
            SetColorPalette(colorPalette);
            SetAnimations(idleSpriteAnimation, travelSpriteAnimation);
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        /// <summary>
        /// Units on the map get no collider, so both collider hooks do nothing.
        /// </summary>
        protected override void SetCollider(Rect spriteRect, Rect collisionRect, Vector2 pivot) { }

        protected override void ClearCollider() { }

        private void SetAnimations(SpriteAnimationAsset idle, SpriteAnimationAsset travel)
        {
            idleAnimation = idle;
            travelAnimation = travel;
            RefreshAnimation();
        }

        private void SetColorPalette(Texture2D colorPalette)
        {
            this.colorPalette = colorPalette;

            if (materialPropertyBlock == null)
            {
                materialPropertyBlock = new MaterialPropertyBlock();
            }

            // Reading the renderer's block first keeps any other properties already set on it. A
            // null palette is replaced by Unity's black texture.
            cachedSpriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetTexture("_ColorPaletteTex", colorPalette != null ? colorPalette : Texture2D.blackTexture);
            cachedSpriteRenderer.SetPropertyBlock(materialPropertyBlock);
        }

        private void RefreshAnimation()
        {
            // Units without an idle animation keep their travel animation.
            if (state == AnimationState.Moving || idleAnimation == null)
            {
                SetAnimation(travelAnimation, null);
            }
            else
            {
                SetAnimation(idleAnimation, null);
            }
        }
    }
}
