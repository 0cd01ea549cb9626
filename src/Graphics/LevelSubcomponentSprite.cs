/*
 * Runs several timed effects on one SpriteRenderer: frame animation, opacity fade, a shader offset
 * animation, a shader water animation and emission colour. Init caches the delegates and shader
 * property IDs. Restart resets each timeline and draws its delays, and Update advances them each
 * frame. Material values are read, changed and written back through a shared
 * MaterialPropertyBlock. Each setter also records its value in serialized fields, and
 * RebuildMaterialPropertyBlock uses those fields to reapply everything after clearing the block.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class LevelSubcomponentSprite : LevelSubcomponent
    {
        #region Public Serialized Fields
        /// <summary>
        /// Filled lazily by the SpriteRenderer property and set again in Init.
        /// </summary>
        public SpriteRenderer spriteRenderer;

        /// <summary>
        /// Supplies the frames list and fps for the sprite animation; Restart does nothing when it
        /// is missing or empty.
        /// </summary>
        [SerializeField]
        private Data.LevelAnimation levelAnimation;

        public float initialDelayMinimum;
        public float initialDelayMaximum;

        /// <summary>
        /// Chooses whether the sprite is hidden or left visible while the initial delay runs.
        /// </summary>
        public DelayBehaviour initialDelayBehaviour;

        public float loopDelayMinimum;
        public float loopDelayMaximum;

        public DelayBehaviour loopDelayBehaviour;

        /// <summary>
        /// Fade group: opacity moves from fadeStart to fadeEnd along fadeCurve. fadeStartTime is a
        /// 0..1 fraction of fadeDuration, not seconds.
        /// </summary>
        public bool fadeEnabled;
        public AnimationCurve fadeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        public float fadeStart;
        public float fadeEnd;
        public float fadeDuration;
        public LoopType fadeLoopType;
        public float fadeStartTime;
        public float fadeInitialDelayMinimum;
        public float fadeInitialDelayMaximum;
        public float fadeLoopDelayMinimum;
        public float fadeLoopDelayMaximum;
        /// <summary>
        /// Set in Init to SetFadeAnimationState and invoked by the generic Update routine.
        /// </summary>
        public Action<float> fadeAction;

        public bool offsetAnimationEnabled;
        public AnimationCurve offsetAnimationCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Passed to the shader as _OffsetVector, and its effect is scaled by the offset curve
        /// factor.
        /// </summary>
        public Vector3 offsetAnimationVector;
        public float offsetAnimationDuration;
        public LoopType offsetAnimationLoopType;
        public float offsetAnimationStartTime;
        public float offsetAnimationInitialDelayMinimum;
        public float offsetAnimationInitialDelayMaximum;
        public float offsetAnimationLoopDelayMinimum;
        public float offsetAnimationLoopDelayMaximum;
        /// <summary>
        /// Set in Init to SetOffsetAnimationState and invoked by the generic Update routine.
        /// </summary>
        public Action<float> offsetAction;

        public bool waterEnabled;

        /// <summary>
        /// Water settings are copied unchanged into shader floats each frame while waterEnabled is
        /// set.
        /// </summary>
        public float waterSegmentation = 32f;
        public float waterMultiplier = 1f;
        public float waterMagnitude = 0.1f;
        /// <summary>
        /// Length of one water cycle in seconds; zero or less keeps the shader factor at 0.
        /// </summary>
        public float waterDuration;

        public bool emissionEnabled;
        public AnimationCurve emissionCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Public emission texture. GetEmissionMap returns it, SetEmissionMap overwrites it, and
        /// RebuildMaterialPropertyBlock prefers it over the material's own map.
        /// </summary>
        public Texture emissionMap;
        public Color emissionStart;
        public Color emissionEnd;
        public float emissionDuration;
        public LoopType emissionLoopType;
        public float emissionStartTime;
        public float emissionInitialDelayMinimum;
        public float emissionInitialDelayMaximum;
        public float emissionLoopDelayMinimum;
        public float emissionLoopDelayMaximum;
        public Action<float> emissionAction;

        /// <summary>
        /// When an override flag is false, RebuildMaterialPropertyBlock takes that value from the
        /// shared material instead of the stored field.
        /// </summary>
        [HideInInspector]
        public bool overrideMetallic;
        [HideInInspector]
        public bool overrideSmoothness;
        [HideInInspector]
        public bool overrideTint;

        /// <summary>
        /// Last value each setter wrote, kept so the block can be rebuilt. An opacity of -1 means
        /// none is stored, and rebuild then uses the material colour's alpha.
        /// </summary>
        [SerializeField, HideInInspector]
        private float materialPropertyMetallic = -1f;
        [SerializeField, HideInInspector]
        private float materialPropertySmoothness = -1f;
        [SerializeField, HideInInspector]
        private float materialPropertyOpacity = -1f;
        [SerializeField, HideInInspector]
        private Color materialPropertyColour = Color.white;
        /// <summary>
        /// Black counts as no stored emission, so rebuild reapplies this only when it is another
        /// colour.
        /// </summary>
        [SerializeField, HideInInspector]
        private Color materialPropertyEmissionColour = Color.black;

        [SerializeField, HideInInspector]
        private Texture materialPropertyEmissionMap;

        #endregion

        #region Private Fields
        /// <summary>
        /// animationMaxTime is seconds per cycle (frame count divided by fps); animationTime runs
        /// from 0 up to it.
        /// </summary>
        private int animationFrameCount;
        private float animationMaxTime;
        private float animationTime;
        private float delayTime;

        /// <summary>
        /// Each effect's direction is 1 forward, -1 backward during PingPong and 0 held at the end
        /// after a Once loop.
        /// </summary>
        private float fadeDirection = 1f;
        private float fadeTime;
        private float fadeDelayTime;

        private float offsetAnimationDirection = 1f;
        private float offsetAnimationTime;
        private float offsetAnimationDelayTime;

        private float waterTime;

        private float emissionDirection = 1f;
        private float emissionTime;
        private float emissionDelayTime;

        /// <summary>
        /// Reused by every setter through a read, change and write on the renderer, so each setter
        /// keeps the properties the others wrote.
        /// </summary>
        private MaterialPropertyBlock materialPropertyBlock;
        private int propertyBlockColourID;
        private int propertyBlockMetallicID;
        private int propertyBlockSmoothnessID;
        private int propertyBlockEmissionID;
        private int propertyBlockEmissionMapID;

        /// <summary>
        /// Set on the first Update that finds a shared material, so the block is rebuilt only once
        /// there.
        /// </summary>
        private bool isMaterialInitialized;

        #endregion

        #region Private Properties
        /// <summary>
        /// Unity's boolean check also treats a destroyed renderer as missing, so it is fetched
        /// again.
        /// </summary>
        private SpriteRenderer SpriteRenderer
        {
            get
            {
                if (!spriteRenderer)
                {
                    spriteRenderer = GetComponent<SpriteRenderer>();
                }
                return spriteRenderer;
            }
        }
        #endregion

        #region Unity Update and Overrides
        /// <summary>
        /// The isInitialized guard lets Restart, PrepareSave and SetSortingOrder all call this
        /// safely more than once.
        /// </summary>
        protected override void Init()
        {
            if (isInitialized) return;

            fadeAction = SetFadeAnimationState;
            offsetAction = SetOffsetAnimationState;
            emissionAction = SetEmissionAnimationState;

            spriteRenderer = GetComponent<SpriteRenderer>();
            // Transparency on the renderer's own colour is removed; opacity is then driven by the
            // _Color alpha in the property block.
            if (spriteRenderer.color.a < 1f)
            {
                spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, 1f);
            }

            // Created before the rebuild below, which reads and writes through it.
            materialPropertyBlock = new MaterialPropertyBlock();

            propertyBlockColourID = Shader.PropertyToID("_Color");
            propertyBlockMetallicID = Shader.PropertyToID("_Metallic");
            propertyBlockSmoothnessID = Shader.PropertyToID("_Smoothness");
            propertyBlockEmissionID = Shader.PropertyToID("_EmissionColor");
            propertyBlockEmissionMapID = Shader.PropertyToID("_EmissionMap");

            RebuildMaterialPropertyBlock();

            isInitialized = true;
        }

        /// <summary>
        /// Without a levelAnimation with frames this returns before the fade, offset and emission
        /// timelines are reset.
        /// </summary>
        public override void Restart()
        {
            Init();

            if (!levelAnimation || levelAnimation.frames.Count <= 0) return;

            animationFrameCount = levelAnimation.frames.Count;
            // For example, 24 frames at 12 fps give a 2 second cycle.
            animationMaxTime = animationFrameCount / levelAnimation.fps;
            animationTime = 0f;

            SpriteRenderer.sprite = levelAnimation.frames[0];

            delayTime = GetRandomDelay(initialDelayMinimum, initialDelayMaximum);

            // With no initial delay the renderer's visibility is left as it is, and Update enables
            // it on the first frame.
            if (delayTime > 0)
            {
                SetSpriteDelayBehaviour(initialDelayBehaviour);
            }

            // Each call resets one effect group through ref fields, so a single routine serves
            // fade, offset and emission.
            Restart(ref fadeTime, ref fadeDuration, ref fadeStartTime, ref fadeDirection, ref fadeDelayTime, ref fadeInitialDelayMinimum, ref fadeInitialDelayMaximum, ref fadeEnabled, SetFadeAnimationState);
            Restart(ref offsetAnimationTime, ref offsetAnimationDuration, ref offsetAnimationStartTime, ref offsetAnimationDirection, ref offsetAnimationDelayTime, ref offsetAnimationInitialDelayMinimum, ref offsetAnimationInitialDelayMaximum, ref offsetAnimationEnabled, SetOffsetAnimationState);
            Restart(ref emissionTime, ref emissionDuration, ref emissionStartTime, ref emissionDirection, ref emissionDelayTime, ref emissionInitialDelayMinimum, ref emissionInitialDelayMaximum, ref emissionEnabled, SetEmissionAnimationState);

            waterTime = 0f;
        }

        /// <summary>
        /// Puts the renderer in a fixed state: first frame, visible, and fade, offset and emission
        /// at time zero.
        /// </summary>
        public override void PrepareSave()
        {
            Init();

            if (!SpriteRenderer || !levelAnimation)
            {
                Debug.LogFormat("SAVE ERROR: {0} is missing either a SpriteRenderer or level animation.", gameObject.name);
            }

            SpriteRenderer.sprite = levelAnimation.frames[0];
            SpriteRenderer.enabled = true;

            SetFadeAnimationState(0);
            SetOffsetAnimationState(0);
            SetEmissionAnimationState(0);
        }

        public void SetSortingOrder(int sortingOrder)
        {
            Init();

            SpriteRenderer.sortingOrder = sortingOrder;
        }

        public float GetOpacity()
        {
            return materialPropertyOpacity;
        }

        /// <summary>
        /// Only the alpha of the block's _Color changes, so a tint set earlier is kept.
        /// </summary>
        public void SetOpacity(float opacity)
        {
            SpriteRenderer.GetPropertyBlock(materialPropertyBlock);

            Color colour = materialPropertyBlock.GetColor(propertyBlockColourID);
            colour.a = opacity;
            materialPropertyBlock.SetColor(propertyBlockColourID, colour);

            SpriteRenderer.SetPropertyBlock(materialPropertyBlock);

            materialPropertyOpacity = opacity;
        }

        public float GetMetallic()
        {
            return materialPropertyMetallic;
        }

        public void SetMetallic(float metallic)
        {
            SpriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetFloat(propertyBlockMetallicID, metallic);
            SpriteRenderer.SetPropertyBlock(materialPropertyBlock);

            materialPropertyMetallic = metallic;
        }

        /// <summary>
        /// Reads metallic from the shared material and applies it through SetMetallic, which also
        /// stores it.
        /// </summary>
        public void RevertMetallic()
        {
            var metallic = SpriteRenderer.sharedMaterial.GetFloat(propertyBlockMetallicID);
            SetMetallic(metallic);
        }

        public float GetSmoothness()
        {
            return materialPropertySmoothness;
        }

        public void SetSmoothness(float smoothness)
        {
            SpriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetFloat(propertyBlockSmoothnessID, smoothness);
            SpriteRenderer.SetPropertyBlock(materialPropertyBlock);

            materialPropertySmoothness = smoothness;
        }

        /// <summary>
        /// Reads smoothness from the shared material and applies it through SetSmoothness, which
        /// also stores it.
        /// </summary>
        public void RevertSmoothness()
        {
            var smoothness = SpriteRenderer.sharedMaterial.GetFloat(propertyBlockSmoothnessID);
            SetSmoothness(smoothness);
        }

        public Color GetTint()
        {
            return materialPropertyColour;
        }

        /// <summary>
        /// The block's current alpha is kept, so tint and opacity stay independent. The stored
        /// colour keeps the alpha passed in, but only its RGB reaches the block.
        /// </summary>
        public void SetTint(Color colour)
        {
            SpriteRenderer.GetPropertyBlock(materialPropertyBlock);

            var colourWithoutAlpha = materialPropertyBlock.GetColor(propertyBlockColourID);
            colourWithoutAlpha.r = colour.r;
            colourWithoutAlpha.g = colour.g;
            colourWithoutAlpha.b = colour.b;

            materialPropertyBlock.SetColor(propertyBlockColourID, colourWithoutAlpha);
            SpriteRenderer.SetPropertyBlock(materialPropertyBlock);

            materialPropertyColour = colour;
        }

        public void RevertTint()
        {
            SetTint(Color.white);
        }

        /// <summary>
        /// Reads the live block value rather than the stored field.
        /// </summary>
        public Color GetEmission()
        {
            SpriteRenderer.GetPropertyBlock(materialPropertyBlock);
            return materialPropertyBlock.GetColor(propertyBlockEmissionID);
        }

        public void SetEmission(Color colour)
        {
            SpriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetColor(propertyBlockEmissionID, colour);
            SpriteRenderer.SetPropertyBlock(materialPropertyBlock);

            materialPropertyEmissionColour = colour;
        }

        /// <summary>
        /// Black emission is also what RebuildMaterialPropertyBlock treats as no stored emission.
        /// </summary>
        public void RevertEmission()
        {
            SetEmission(Color.black);
        }

        public Texture GetEmissionMap()
        {
            return emissionMap;
        }

        public void SetEmissionMap(Texture texture)
        {
            // A null texture is replaced with Unity's built-in white texture, and that texture is
            // what gets applied and stored in emissionMap.
            if (texture == null)
            {
                texture = Texture2D.whiteTexture;
            }

            if (texture != null)
            {
                SpriteRenderer.GetPropertyBlock(materialPropertyBlock);
                materialPropertyBlock.SetTexture(propertyBlockEmissionMapID, texture);
                SpriteRenderer.SetPropertyBlock(materialPropertyBlock);
            }

            emissionMap = texture;

            if (texture == null)
            {
                RebuildMaterialPropertyBlock();
            }
        }

        public void RevertEmissionMap()
        {
            SetEmissionMap(null);
        }

        /// <summary>
        /// Effects run in a fixed order. Offset and water both write _AnimationFactor and the
        /// sprite coordinates, so when both are enabled the water values are left in the block.
        /// </summary>
        private void Update()
        {
            // Due to the execution order of scripts and how the level objects are initialized, there's a chance
            // that the material for the sprite might not be initialized yet at the time Init()
            // is called, hence, the sprite renderers don't end up synced with the relevant values, most noticeably the
            // colour. We also can't call RebuildMaterialPropertyBlock from Init() since Unity
            // doesn't allow PropertyBlock values to be set in Awake or OnValidate. Hence, we run it in the first frame
            // when Update is called, guaranteeing that the material is set up and initialized and that the component
            // is enabled.
            if (spriteRenderer.sharedMaterial != null && !isMaterialInitialized)
            {
                RebuildMaterialPropertyBlock();
                isMaterialInitialized = true;
            }

            UpdateSpriteAnimationState(Time.deltaTime);
            Update(Time.deltaTime, ref fadeEnabled, ref fadeDuration, ref fadeDelayTime, ref fadeTime, ref fadeDirection, ref fadeLoopType, ref fadeLoopDelayMinimum, ref fadeLoopDelayMaximum, fadeAction);
            Update(Time.deltaTime, ref offsetAnimationEnabled, ref offsetAnimationDuration, ref offsetAnimationDelayTime, ref offsetAnimationTime, ref offsetAnimationDirection, ref offsetAnimationLoopType, ref offsetAnimationLoopDelayMinimum, ref offsetAnimationLoopDelayMaximum, offsetAction);
            UpdateWaterAnimationState(Time.deltaTime);
            Update(Time.deltaTime, ref emissionEnabled, ref emissionDuration, ref emissionDelayTime, ref emissionTime, ref emissionDirection, ref emissionLoopType, ref emissionLoopDelayMinimum, ref emissionLoopDelayMaximum, emissionAction);
        }
        #endregion

        #region Private Initialization and (Behaviour) Methods
        /// <summary>
        /// startTime is a fraction: duration 4 with startTime 0.25 starts at time 1, and values
        /// outside 0..1 are clamped. When the effect is enabled, state is applied at time 0, not at
        /// the start time.
        /// </summary>
        private void Restart(ref float time, ref float duration, ref float startTime, ref float direction, ref float delayTime, ref float initialDelayMinimum, ref float initialDelayMaximum, ref bool enabled, Action<float> setAction)
        {
            time = duration * MathExtensions.Clamp(startTime, 0, 1);
            direction = 1f;

            delayTime = GetRandomDelay(initialDelayMinimum, initialDelayMaximum);
            if (enabled)
            {
                setAction.Invoke(0);
            }
        }

        /// <summary>
        /// With no positive duration the curve is sampled at 0. Example: fadeStart 1, fadeEnd 0 and
        /// factor 0.3 give opacity 0.7, since Mathf.Lerp clamps the factor to 0..1.
        /// </summary>
        private void SetFadeAnimationState(float currentTime)
        {
            if (!fadeEnabled) return;

            float factor = fadeDuration > 0 ? fadeCurve.Evaluate(currentTime / fadeDuration) : fadeCurve.Evaluate(0);
            float opacity = Mathf.Lerp(fadeStart, fadeEnd, factor);

            SetOpacity(opacity);
        }

        private void SetOffsetAnimationState(float currentTime)
        {
            if (!offsetAnimationEnabled) return;

            float factor = offsetAnimationDuration > 0 ? offsetAnimationCurve.Evaluate(currentTime / offsetAnimationDuration) : offsetAnimationCurve.Evaluate(0);

            // Runs every frame, so after a sprite frame change the current sprite's Coords() and
            // Size() values reach the shader.
            SpriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetVector("_MainTex_SpriteCoords", SpriteRenderer.sprite.Coords());
            materialPropertyBlock.SetVector("_MainTex_SpriteSize", SpriteRenderer.sprite.Size());
            materialPropertyBlock.SetVector("_OffsetVector", offsetAnimationVector);
            materialPropertyBlock.SetFloat("_AnimationFactor", factor);
            SpriteRenderer.SetPropertyBlock(materialPropertyBlock);
        }

        /// <summary>
        /// Colour.Lerp also clamps the factor, keeping emission between emissionStart and
        /// emissionEnd.
        /// </summary>
        private void SetEmissionAnimationState(float currentTime)
        {
            if (!emissionEnabled) return;

            float factor = emissionDuration > 0 ? emissionCurve.Evaluate(currentTime / emissionDuration) : emissionCurve.Evaluate(0);
            Color emission = Color.Lerp(emissionStart, emissionEnd, factor);

            SetEmission(emission);
        }

        /// <summary>
        /// Uses the same delay subtraction as the other timelines, but without loop types: the
        /// frame sequence always wraps to the start after each cycle.
        /// </summary>
        private void UpdateSpriteAnimationState(float frameTime)
        {
            for (; frameTime > 0; )
            {
                // Delay subtraction loop.
                if (delayTime > 0)
                {
                    if (delayTime > frameTime)
                    {
                        delayTime -= frameTime;
                        frameTime = 0;
                    }
                    else
                    {
                        frameTime -= delayTime;
                        delayTime = 0;
                    }
                }

                if (delayTime <= 0f)
                {
                    // Enabling here undoes a Hide delay behaviour as soon as the delay runs out.
                    SpriteRenderer.enabled = true;

                    if (levelAnimation && animationFrameCount > 0)
                    {
                        // Example: fps 12, 24 frames and animationTime 0.55 give 6.6, which
                        // truncates to frame 6. The sprite shown is for the time before this step.
                        int frameIndex = (int)((animationTime * levelAnimation.fps) % animationFrameCount);
                        SpriteRenderer.sprite = levelAnimation.frames[frameIndex];

                        float newTime = animationTime + frameTime;

                        if (animationMaxTime > newTime)
                        {
                            frameTime = 0f;
                            animationTime = newTime;
                        }
                        else
                        {
                            // Leftover time past the cycle end carries into the next pass, after
                            // any new loop delay.
                            frameTime -= animationMaxTime - animationTime;
                            animationTime = 0f;
                            delayTime = GetRandomDelay(loopDelayMinimum, loopDelayMaximum);

                            if (delayTime > 0)
                            {
                                SetSpriteDelayBehaviour(loopDelayBehaviour);
                            }
                        }
                    }
                    else
                    {
                        // Without frames there is nothing to advance, so the remaining time is
                        // dropped to end the loop.
                        frameTime = 0f;
                    }
                }
            }
        }

        private void UpdateWaterAnimationState(float frameTime)
        {
            if (!waterEnabled) return;

            float factor = 0;
            if (waterDuration > 0f)
            {
                // Time wraps with the remainder operator. Example: duration 2, waterTime 1.9 and a
                // 0.3 step give 0.2, so the factor is 0.1.
                waterTime = (waterTime + frameTime) % waterDuration;
                factor = waterTime / waterDuration;
            }

            SpriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetVector("_MainTex_SpriteCoords", SpriteRenderer.sprite.Coords());
            materialPropertyBlock.SetVector("_MainTex_SpriteSize", SpriteRenderer.sprite.Size());
            materialPropertyBlock.SetFloat("_SegmentationCount", waterSegmentation);
            materialPropertyBlock.SetFloat("_AnimationMultiplier", waterMultiplier);
            materialPropertyBlock.SetFloat("_AnimationMagnitude", waterMagnitude);
            materialPropertyBlock.SetFloat("_AnimationFactor", factor);
            SpriteRenderer.SetPropertyBlock(materialPropertyBlock);
        }

        /// <summary>
        /// Works like the base animator's Update, but it acts on whichever effect fields are passed
        /// by reference. A zero or negative duration applies the state at time 0 every frame and
        /// does not advance.
        /// </summary>
        private void Update(float frameTime, ref bool enabled, ref float duration, ref float delayTime, ref float time, ref float direction, ref LoopType loopType, ref float loopDelayMinimum, ref float loopDelayMaximum, Action<float> setAction)
        {
            if (!enabled) return;

            if (duration <= 0)
            {
                setAction.Invoke(0);
                return;
            }

            for (; frameTime > 0; )
            {
                // Delay subtraction loop.
                if (delayTime > 0)
                {
                    if (delayTime > frameTime)
                    {
                        delayTime -= frameTime;
                        frameTime = 0;
                    }
                    else
                    {
                        frameTime -= delayTime;
                        delayTime = 0;
                    }
                }

                if (delayTime <= 0f)
                {
                    // State is applied for the time before this step, matching the base animator.
                    setAction.Invoke(time);

                    float newTime = time + frameTime * direction;
                    if (duration >= newTime && newTime >= 0)
                    {
                        frameTime = 0;
                        time = newTime;
                    }
                    else
                    {
                        if (direction > 0)
                        {
                            // Repeat wraps to 0, PingPong turns back from duration, and Once stops
                            // at duration with direction 0. Each later Once step then stays in
                            // range and only reapplies the end state.
                            frameTime -= (duration - time);

                            switch (loopType)
                            {
                                case LoopType.Repeat:
                                    time = 0;
                                    break;
                                case LoopType.PingPong:
                                    time = duration;
                                    direction = -1;
                                    break;
                                case LoopType.Once:
                                    time = duration;
                                    direction = 0;
                                    break;
                            }
                        }
                        else
                        {
                            // A backward PingPong step that passes zero uses up the time left to
                            // reach 0 and then plays forward.
                            frameTime -= time;
                            time = 0f;
                            direction = 1f;
                        }

                        // this is our direction change point, set our animation to 0 in case we dip below with the delay
                        setAction.Invoke(time);
                        delayTime = GetRandomDelay(loopDelayMinimum, loopDelayMaximum);
                    }
                }
            }
        }

        /// <summary>
        /// Hide disables the renderer. Hold, and any other value, leaves it visible.
        /// </summary>
        private void SetSpriteDelayBehaviour(DelayBehaviour delayBehaviour)
        {
            switch (delayBehaviour)
            {
                case DelayBehaviour.Hide:
                    SpriteRenderer.enabled = false;
                    break;
                case DelayBehaviour.Hold:
                default:
                    SpriteRenderer.enabled = true;
                    break;
            }
        }

        /// <summary>
        /// Clears the block and then reapplies each property the shared material has, from the
        /// stored fields or from the material. Opacity is set before tint because SetTint keeps the
        /// block's current alpha. The clear also removes the offset and water vectors until their
        /// next Update writes them again.
        /// </summary>
        private void RebuildMaterialPropertyBlock()
        {
            if (!spriteRenderer.sharedMaterial) return;
            spriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.Clear();

            if (spriteRenderer.sharedMaterial.HasProperty(propertyBlockColourID))
            {
                if (materialPropertyOpacity < 0f)
                {
                    // No stored opacity yet, so the material colour's alpha is used; SetOpacity
                    // then stores it.
                    SetOpacity(spriteRenderer.sharedMaterial.GetColor(propertyBlockColourID).a);
                }
                else
                {
                    SetOpacity(materialPropertyOpacity);
                }

                if (!overrideTint)
                {
                    // Only the RGB of the material colour reaches the block, and the alpha set
                    // above is kept.
                    SetTint(spriteRenderer.sharedMaterial.GetColor(propertyBlockColourID));
                }
                else
                {
                    SetTint(materialPropertyColour);
                }
            }

            if (spriteRenderer.sharedMaterial.HasProperty(propertyBlockMetallicID))
            {
                if (!overrideMetallic)
                {
                    SetMetallic(spriteRenderer.sharedMaterial.GetFloat(propertyBlockMetallicID));
                }
                else
                {
                    SetMetallic(materialPropertyMetallic);
                }
            }

            if (spriteRenderer.sharedMaterial.HasProperty(propertyBlockSmoothnessID))
            {
                if (!overrideSmoothness)
                {
                    SetSmoothness(spriteRenderer.sharedMaterial.GetFloat(propertyBlockSmoothnessID));
                }
                else
                {
                    SetSmoothness(materialPropertySmoothness);
                }
            }

            if (spriteRenderer.sharedMaterial.HasProperty(propertyBlockEmissionMapID))
            {
                var emissionMap = spriteRenderer.sharedMaterial.GetTexture(propertyBlockEmissionMapID);
                // A stored emission map takes priority, and the material's map is used only when
                // none is stored.
                if (this.emissionMap == null && emissionMap != null)
                {
                    SetEmissionMap(emissionMap);
                }
                else if (this.emissionMap != null)
                {
                    SetEmissionMap(this.emissionMap);
                }
            }

            // Emission is reapplied only when a non-black colour was stored; otherwise the cleared
            // block leaves the material's own value.
            if (spriteRenderer.sharedMaterial.HasProperty(propertyBlockEmissionID) && materialPropertyEmissionColour != Color.black)
            {
                SetEmission(materialPropertyEmissionColour);
            }
        }

        /// <summary>
        /// Controls the renderer's visibility during an initial or loop delay of the sprite
        /// animation.
        /// </summary>
        public enum DelayBehaviour
        {
            Hide,
            Hold
        }
        #endregion
    }
}
