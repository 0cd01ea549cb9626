/*
 * Drives the on-screen body of a combat or camp unit. It takes a UnitAsset, either directly or
 * through an asynchronous load, caches its sprite animations, and plays them frame by frame from
 * Update by setting the renderer's sprite, pivot, anchor, depth and palette properties. Two
 * layered states choose what plays: State picks the broad mode, and only while State is Idle does
 * IdleState pick the combat pose that is shown. One-shot clips such as hits, summon and death run
 * as coroutines held in one shared slot, and idle transitions wait for that slot to clear before
 * they swap clips. Visibility and enable state keep the actor registered with a SpriteSorter, and
 * the outline and tint methods mark targeting.
 */
using UnityEngine;
using UnityEngine.Timeline;
using System;
using System.Collections;
using DG.Tweening;
using cakeslice;
using JulienFoucher;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Represents a UnitActor.
    /// </summary>
    public class UnitActor : GameMonoBehaviour, ISortedSprite
    {
        /// <summary>
        /// Top-level mode. Assigning it through State starts the matching clip right away, while
        /// TimelineAnimation and Summon leave the displayed frame to other code.
        /// </summary>
        public enum UnitActorState
        {
            Idle,
            Dead,
            TimelineAnimation,
            Summon,
            Camping,
            CampingMissionSelect
        }

        /// <summary>
        /// Combat pose that is used only while State is Idle. RefreshUnitIdleAnimation derives it
        /// from the combat unit's state and active effects.
        /// </summary>
        public enum UnitActorIdleState
        {
            Idle,
            Executing,
            Recovering,
            Defending,
            CustomEffect,
            Dying
        }

        /// <summary>
        /// EnableOutline writes the integer value of the final type to the outline's colour index.
        /// EnemyTarget, AllyTarget and Self map to slots 0, 1 and 2 (lineColor0 to lineColor2), and
        /// hover and inspect are first remapped onto slot 0 or 1.
        /// </summary>
        public enum OutlineType
        {
            None = -1,
            EnemyTarget,
            AllyTarget,
            Self,
            MouseHover,
            MouseInspect
        }

        #region Config
        /// <summary>
        /// cachedTransform is the root that tweens move and SetFlipped rotates.
        /// cachedSpriteTransform is the child that SetPivot offsets, and anchor and visual centre
        /// positions are measured from it.
        /// </summary>
        [SerializeField] private Transform cachedTransform;
        [SerializeField] private Transform cachedSpriteTransform;
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private SpriteTrail spriteTrail;
        [SerializeField] private Outline outline;
        [Space(8.0f)]
        [SerializeField] private SpriteAnimationAsset currentAnimation;
        [Space(8.0f)]
        [SerializeField] private Sprite colorMap;
        [SerializeField] private Texture2D colorPalette;
        [Space(8.0f)]
        [SerializeField] private Material material3D;
        [Space(8.0f)]
        [SerializeField] private ParticleSystem loadingParticleSystem;
        [SerializeField] private ParticleSystem loadedParticleSystem;
        [SerializeField] private ParticleSystem invisibleParticleSystem;
        [Header("UI")]
        [SerializeField] private UnitActorUI ui;
        #endregion
        
        #region State
        /// <summary>
        /// Stays null until a Configure call with an asset, or until the asynchronous load
        /// completes. RefreshUnitIdleAnimation returns early and PlaySummonCoroutine waits while it
        /// is null.
        /// </summary>
        private UnitAsset unitAsset;
        public bool UnitAssetLoaded { get; private set; } = false;

        private string unitID;

        /// <summary>
        /// Starts with an empty handler, so OnUnitAssetLoaded can raise it without a null check.
        /// </summary>
        public event Action<UnitActor> onUnitAssetLoaded = (a) => { };

        /// <summary>
        /// One-shot callback stored by the class-data Configure. OnUnitAssetLoaded clears it after
        /// running it.
        /// </summary>
        private Action onUnitAssetLoadedCallback;

        #region Renderer
        /// <summary>
        /// Created lazily by materialPropertyBlock and then reused for every frame's property
        /// update.
        /// </summary>
        private MaterialPropertyBlock _materialPropertyBlock;

        /// <summary>
        /// Static sprite that SetAnimation shows when it is asked to play a null clip.
        /// </summary>
        private Sprite sprite;

        /// <summary>
        /// Base clips cached from the asset. ConfigureAnimation stores null for any clip that is
        /// missing or empty, so the ?? chains in RefreshIdleAnimation fall back to idleAnimation.
        /// </summary>
        private SpriteAnimationAsset idleAnimation;
        private SpriteAnimationAsset executingAnimation;
        private SpriteAnimationAsset recoveringAnimation;
        private SpriteAnimationAsset defendingAnimation;
        private SpriteAnimationAsset recoveryToIdleAnimation;
        private SpriteAnimationAsset summonToIdleAnimation;
        /// <summary>
        /// Per-power or per-effect overrides filled by RefreshUnitIdleAnimation. They are cleared
        /// at the start of every call so that an effect which has ended stops affecting the pose.
        /// </summary>
        private SpriteAnimationAsset customExecutingAnimation;
        private SpriteAnimationAsset customEffectAnimation;
        private SpriteAnimationAsset customEffectEntryAnimation;
        private SpriteAnimationAsset customEffectExitAnimation;
        private SpriteAnimationAsset hitBackAnimation;
        private SpriteAnimationAsset hitDownAnimation;
        private SpriteAnimationAsset deathAnimation;
        private TimelineAsset deathTimeline;
        private SpriteAnimationAsset campingIdleAnimation;
        private SpriteAnimationAsset campingOccasionalIdleAnimation;
        private SpriteAnimationAsset campingIdleAnimationMissionSelect;
        private SpriteAnimationAsset campingOccasionalIdleAnimationMissionSelect;

        /// <summary>
        /// Offsets in the sprite child's local space. Each is a normalised value scaled by half the
        /// sprite's size in world units, so a value of 1 moves half the sprite's width or height.
        /// </summary>
        private Vector3 localAnchor;
        private Vector3 localVisualCenter;
        private Vector2 currentPivot;

        /// <summary>
        /// Playback cursor. Refresh resets it, and Update turns currentAnimationTime into a frame
        /// index through the clip's fps before adding deltaTime.
        /// </summary>
        private int currentAnimationFrameCount;
        private float currentAnimationTime;
        private bool currentAnimationLoop;

        /// <summary>
        /// Time.time at which the camping loop may switch to its occasional clip. A new time is
        /// rolled between the asset's min and max each time camping starts and after each
        /// occasional clip.
        /// </summary>
        private float campingIdleAnimationSwitchTime;
        private Vector2 campingIdleAnimationMinMaxTimes;
        private Vector2 campingIdleAnimationMinMaxTimesMissionSelect;
        /// <summary>
        /// Two-step handshake. The first flag records that a switch is due, and the second marks
        /// the occasional clip as playing, so each switch happens only on the last frame of a
        /// cycle.
        /// </summary>
        private bool campingSwitchToOccasionalAnimation;
        private bool campingIsOccasionalAnimationPlaying;

        /// <summary>
        /// Exit clip of the current idle pose. TransitionToIdleAnimation plays it before the next
        /// pose's entry clip, and every SetAnimation call clears it.
        /// </summary>
        private SpriteAnimationAsset pendingExitAnimation;
        /// <summary>
        /// Effective clips after effect overrides are applied. Configure, the asset load and each
        /// RefreshUnitIdleAnimation call reset them to the base clips.
        /// </summary>
        private SpriteAnimationAsset currentHitBackAnimation;
        private SpriteAnimationAsset currentHitDownAnimation;
        private SpriteAnimationAsset currentExecutingAnimation;
        private SpriteAnimationAsset currentRecoveringAnimation;
        private SpriteAnimationAsset currentDefendingAnimation;
        private SpriteAnimationAsset currentRecoveryToIdleAnimation;
        private TimelineAsset currentDeathTimeline;
        /// <summary>
        /// Single slot for the running animation coroutine. Idle transitions poll it and wait while
        /// it is non-null, so each animation coroutine sets it back to null when it finishes.
        /// </summary>
        private Coroutine currentAnimationCoroutine;
        #endregion

        #region ISortedSprite
        /// <summary>
        /// isSpriteSorted records whether this actor is currently registered with unitActorSorter,
        /// so RefreshSpriteSorter calls AddSprite or RemoveSprite only when the required state
        /// changes.
        /// </summary>
        private int sortingOffset;
        private SpriteSorter unitActorSorter;
        private bool isUnitActorEnabled;
        private bool isSpriteSorted;
        #endregion

        private bool ghostingEnabled;

        private UnitActorState state;
        /// <summary>
        /// The setter stores the value and reacts even when it equals the old one. Assigning Idle
        /// again therefore re-runs the idle refresh.
        /// </summary>
        public UnitActorState State
        {
            get => state;
            private set
            {
                state = value;
                switch (state)
                {
                    default: return;
                    case UnitActorState.Idle:
                        RefreshIdleAnimation();
                        return;
                    case UnitActorState.Dead:
                        SetAnimation(deathAnimation);
                        return;
                    case UnitActorState.Camping:
                        // Passing true stops any running animation coroutine before the camping
                        // loop starts, so a pending transition cannot replace it.
                        SetAnimation(campingIdleAnimation, true);
                        return;
                    case UnitActorState.CampingMissionSelect:
                        SetAnimation(campingIdleAnimationMissionSelect, true);
                        return;
                    case UnitActorState.TimelineAnimation:
                    case UnitActorState.Summon:
                        return;
                }
            }
        }

        private UnitActorIdleState idleState;
        /// <summary>
        /// Changes visuals only while State is Idle. In any other mode the value is stored and
        /// takes effect the next time State becomes Idle.
        /// </summary>
        public UnitActorIdleState IdleState
        {
            get => idleState;
            private set
            {
                idleState = value;
                if (State == UnitActorState.Idle)
                    RefreshIdleAnimation();
            }
        }
        #endregion

        private bool initializeAnchor = false;
        private bool initializeVisualCenter = false;

        private bool removed = false;
        
        private bool spriteAnimationDisabled = false;
        /// <summary>
        /// Hides the sprite by nulling the renderer's sprite while currentSprite keeps tracking the
        /// frame. Turning it back off restores the last frame without restarting the clip.
        /// </summary>
        public bool SpriteAnimationDisabled
        {
            get => spriteAnimationDisabled;
            set
            {
                if (spriteAnimationDisabled != value)
                {
                    spriteAnimationDisabled = value;

                    // Both branches read currentSprite, which SetSprite and
                    // SetSpriteAnimationFrame keep up to date even while the renderer is blanked.
                    spriteRenderer.sprite = spriteAnimationDisabled ? null : currentSprite;
                }
            }
        }

        private Sprite currentSprite;

        #region Properties
        #region Data
        public UnitAsset UnitAsset => unitAsset;
        public string UnitID => unitID;
        public UnitActorUI UI => ui;
        public Transform CachedTransform => cachedTransform;

        public UnitClassData UnitClassData { get; private set; }
        public TimelineAsset DeathTimeline => deathTimeline;
        #endregion

        public bool ShowLoadingParticleSystems { get; set; }
        public bool ShowParticleSystemWhenInvisible { get; set; }

        #region Transform
        /// <summary>
        /// These positions follow the sprite child, so they include the pivot offset, the flip
        /// rotation and the scale.
        /// </summary>
        public Vector3 AnchorPosition => cachedSpriteTransform.TransformPoint(localAnchor);
        public Vector3 AnchorOffset => AnchorPosition - cachedTransform.position;

        public Vector3 VisualCenterPosition => cachedSpriteTransform.TransformPoint(localVisualCenter);
        public Vector3 VisualCenterOffset => VisualCenterPosition - cachedTransform.position;

        /// <summary>
        /// This is the local position that SetPivot last wrote to the sprite child.
        /// </summary>
        public Vector2 PivotOffset => cachedSpriteTransform.localPosition;
        #endregion
                
        /// <summary>
        /// The getter reads the renderer object's active flag, and RefreshSpriteSorter depends on
        /// that flag.
        /// </summary>
        public bool Visible
        {
            get => spriteRenderer.gameObject.activeSelf;
            set
            {
                // A removed actor stays hidden even when true is assigned. Revive clears removed
                // before it shows the actor again.
                var isVisible = value && !removed;

                spriteRenderer.gameObject.SetActive(isVisible);
                ui.SetVisible(isVisible);
                
                // Runs after SetActive so the sorter registration follows the new visibility.
                RefreshSpriteSorter();

                if (isVisible)
                {
                    if (invisibleParticleSystem != null)
                        invisibleParticleSystem.Stop(true);
                }
                else
                {
                    // The invisible system is also activated, because Awake deactivated its
                    // object.
                    if (invisibleParticleSystem != null && ShowParticleSystemWhenInvisible)
                    {
                        invisibleParticleSystem.Play(true);
                        invisibleParticleSystem.gameObject.SetActive(true);
                    }
                }

            }
        }

        /// <summary>
        /// Enables or disables the sprite trail only when the value actually changes.
        /// </summary>
        public bool GhostingEnabled
        {
            get => ghostingEnabled;
            set
            {
                if (ghostingEnabled != value)
                {
                    ghostingEnabled = value;
                    if (ghostingEnabled)
                        spriteTrail.EnableTrail();
                    else
                        spriteTrail.DisableTrail();
                }
            }
        }

        /// <summary>
        /// The setter restarts the clip at frame 0, looped, through Refresh. StopAnimation, by
        /// contrast, only clears the field.
        /// </summary>
        public SpriteAnimationAsset CurrentAnimation
        {
            get => currentAnimation;
            set
            {
                currentAnimation = value;
                Refresh();
            }
        }

        /// <summary>
        /// The setter does not update the material block; the new palette appears on the next
        /// UpdateMaterialProperties call.
        /// </summary>
        public Texture2D ColorPalette
        {
            get => colorPalette;
            set => colorPalette = value;
        }

        public bool Is3D { get; private set; } = false;

        public OutlineType CurrentOutlineType { get; private set; } = OutlineType.None;
        #endregion

        /// <summary>
        /// Lazily creates the shared block, so any caller can use it without a null check.
        /// </summary>
        private MaterialPropertyBlock materialPropertyBlock
        {
            get
            {
                if (_materialPropertyBlock == null)
                    _materialPropertyBlock = new MaterialPropertyBlock();

                return _materialPropertyBlock;
            }
        }

        #region Public methods
        /// <summary>
        /// Synchronous setup from a loaded asset. It registers with the sorter, wires the UI camera
        /// and outline, caches validated clips and offsets, and enters idle. UnitClassData is
        /// cleared because no class data backs this setup.
        /// </summary>
        public void Configure(UnitAsset unitAsset, SpriteSorter unitActorSorter, string unitID = null, Texture2D colorPalette = null, bool is3D = false)
        {
            this.unitAsset = unitAsset;
            this.unitID = unitID;
            this.colorPalette = colorPalette;
            this.unitActorSorter = unitActorSorter;
            UnitClassData = null;

            RefreshSpriteSorter();

            ui.SetEventCamera((WorldContextController == null) ? null : WorldContextController.UnitActorUICamera);
            ui.SetUnitActor(this);

            // Takes the world controller's outline effect first, then the mission-select
            // camaraderie controller's effect, and otherwise null.
            SetOutlineEffect(WorldController != null ? WorldController.OutlineEffect : CamaraderieController?.MissionSelectCamaraderieController != null ? CamaraderieController.MissionSelectCamaraderieController.OutlineEffect : null);
            // Starts with the outline disabled, which also sets CurrentOutlineType to None.
            EnableOutline(false, OutlineType.EnemyTarget, OutlineType.EnemyTarget);

            Is3D = is3D;
            if (Is3D)
                ConfigureFor3D();
            
            ConfigureAnimation(unitAsset.idleSpriteAnimation, ref idleAnimation);
            ConfigureAnimation(unitAsset.executingSpriteAnimation, ref executingAnimation);
            ConfigureAnimation(unitAsset.recoveringSpriteAnimation, ref recoveringAnimation);
            ConfigureAnimation(unitAsset.defendingSpriteAnimation, ref defendingAnimation);
            ConfigureAnimation(unitAsset.recoveryToIdleAnimation, ref recoveryToIdleAnimation);
            ConfigureAnimation(unitAsset.summonToIdleAnimation, ref summonToIdleAnimation);
            ConfigureAnimation(unitAsset.hitBackSpriteAnimation, ref hitBackAnimation);
            ConfigureAnimation(unitAsset.hitDownSpriteAnimation, ref hitDownAnimation);
            ConfigureAnimation(unitAsset.deathAnimation, ref deathAnimation);
            ConfigureAnimation(unitAsset.campingIdleAnimation, ref campingIdleAnimation);
            ConfigureAnimation(unitAsset.campingOccasionalIdleAnimation, ref campingOccasionalIdleAnimation);
            ConfigureAnimation(unitAsset.campingIdleAnimationMissionSelect, ref campingIdleAnimationMissionSelect);
            ConfigureAnimation(unitAsset.campingOccasionalIdleAnimationMissionSelect, ref campingOccasionalIdleAnimationMissionSelect);
            
            deathTimeline = unitAsset.deathTimeline;
            // Each pair holds the min in x and the max in y, later fed to Random.Range when the
            // camping switch time is rolled.
            campingIdleAnimationMinMaxTimes = new Vector2(unitAsset.switchToOccasionalIdleMin, unitAsset.switchToOccasionalIdleMax);
            campingIdleAnimationMinMaxTimesMissionSelect = new Vector2(unitAsset.switchToOccasionalIdleMinMissionSelect, unitAsset.switchToOccasionalIdleMaxMissionSelect);
            
            // With no effects applied yet, the effective clips equal the base clips.
            currentHitBackAnimation = hitBackAnimation;
            currentHitDownAnimation = hitDownAnimation;
            currentExecutingAnimation = executingAnimation;
            currentRecoveringAnimation = recoveringAnimation;
            currentDefendingAnimation = defendingAnimation;
            currentRecoveryToIdleAnimation = recoveryToIdleAnimation;
            currentDeathTimeline = deathTimeline;
            sprite = unitAsset.sprite;

            // GoToIdleState keeps a dead actor dead, so reconfiguring a dead actor shows the last
            // frame of its death clip.
            GoToIdleState();

            // These flags force the next frame to write the anchor and visual centre, even when
            // that clip stores zero for them.
            initializeAnchor = true;
            initializeVisualCenter = true;
            
            // Set through the field rather than the property, so the renderer is left alone until
            // the next frame is drawn.
            spriteAnimationDisabled = false;
            currentSprite = null;
        }
        /// <summary>
        /// Keeps sorter registration equal to enabled-and-Visible and does nothing without a
        /// sorter. For example, hiding an enabled actor removes it once, and showing it again adds
        /// it once.
        /// </summary>
        private void RefreshSpriteSorter()
        {
            if (unitActorSorter != null)
            {
                if (isSpriteSorted)
                {
                    if (!isUnitActorEnabled || !Visible)
                    {
                        unitActorSorter.RemoveSprite(this);
                        isSpriteSorted = false;
                    }
                }
                else if (isUnitActorEnabled && Visible)
                {
                    unitActorSorter.AddSprite(this);
                    isSpriteSorted = true;
                }
            }
        }

        /// <summary>
        /// Asynchronous variant. It hides the renderer, starts loading the asset named by the class
        /// data's sprite, and finishes setup in OnUnitAssetLoaded.
        /// </summary>
        public void Configure(UnitClassData unitClassData, SpriteSorter unitActorSorter, string unitID = null, Texture2D colorPalette = null, bool is3D = false, Action onUnitAssetLoadedCallback = null)
        {
            this.unitID = unitID;
            this.colorPalette = colorPalette;
            this.unitActorSorter = unitActorSorter;
            UnitClassData = unitClassData;

            RefreshSpriteSorter();

            ui.SetEventCamera((WorldContextController == null) ? null : WorldContextController.UnitActorUICamera);
            ui.SetUnitActor(this);

            SetOutlineEffect((WorldContextController == null) ? null : WorldContextController.OutlineEffect);
            EnableOutline(false, OutlineType.EnemyTarget, OutlineType.EnemyTarget);

            Is3D = is3D;
            if (Is3D)
                ConfigureFor3D();

            spriteRenderer.enabled = false;
            spriteRenderer.sprite = null;
            currentSprite = null;

            // On an inactive object the callback runs now instead of waiting for the load.
            if (gameObject.activeInHierarchy)
                this.onUnitAssetLoadedCallback = onUnitAssetLoadedCallback;
            else
                onUnitAssetLoadedCallback?.Invoke();

            // Stays false until the load completes; OnUnitAssetLoaded sets it last.
            UnitAssetLoaded = false;
            // Requests the combat and camping sub-assets, and passes OnUnitAssetLoaded to receive
            // the loaded asset.
            UnitAssetLoader.Load(gameObject, UnitClassData.sprite, OnUnitAssetLoaded, UnitAssetLoader.SubAsset.Combat, UnitAssetLoader.SubAsset.Camping);

            if (ShowLoadingParticleSystems && loadingParticleSystem != null)
                loadingParticleSystem.gameObject.SetActive(true);
        }

        /// <summary>
        /// Use this to dynamically load a 3D model by path
        /// </summary>
        public void Configure(string unitClassDataSprite, SpriteSorter unitActorSorter)
        {
            // Loads by sprite path, with no class data, palette or callback, and always configures
            // the actor for 3D.
            unitID = string.Empty;
            colorPalette = null;
            this.unitActorSorter = unitActorSorter;
            UnitClassData = null;

            RefreshSpriteSorter();

            ui.SetEventCamera((WorldContextController == null) ? null : WorldContextController.UnitActorUICamera);
            ui.SetUnitActor(this);

            SetOutlineEffect((WorldContextController == null) ? null : WorldContextController.OutlineEffect);
            EnableOutline(false, OutlineType.EnemyTarget, OutlineType.EnemyTarget);

            Is3D = true;
            if (Is3D)
                ConfigureFor3D();

            spriteRenderer.enabled = false;
            spriteRenderer.sprite = null;
            currentSprite = null;

            UnitAssetLoaded = false;
            UnitAssetLoader.Load(gameObject, unitClassDataSprite, OnUnitAssetLoaded, UnitAssetLoader.SubAsset.Combat, UnitAssetLoader.SubAsset.Camping);

            if (ShowLoadingParticleSystems && loadingParticleSystem != null)
                loadingParticleSystem.gameObject.SetActive(true);
        }

        /// <summary>
        /// Stores the palette only; it is applied on the next material update.
        /// </summary>
        public void SetColorPalette(Texture2D colorPalette)
        {
            this.colorPalette = colorPalette;
        }

        /// <summary>
        /// While non-null, this palette takes priority over colorPalette in
        /// UpdateMaterialProperties. Passing null falls back to the regular palette.
        /// </summary>
        public void SetPreviewColorPalette(Texture2D colorPalette)
        {
            previewColorPalette = colorPalette;
        }

        /// <summary>
        /// Added to the depth-based order in UpdateSpriteDepth, so units at the same height can be
        /// separated.
        /// </summary>
        public void SetSortingOffset(int sortingOffset)
        {
            this.sortingOffset = sortingOffset;
        }

        /// <summary>
        /// For frames driven from outside: it switches to TimelineAnimation so Update stops
        /// advancing clips, then shows the given frame. Calls are ignored once the actor is dead.
        /// </summary>
        public void SetFrame(SpriteAnimationAsset animation, int frame)
        {
            if (State == UnitActorState.Dead)
                return;

            State = UnitActorState.TimelineAnimation;
            SetSpriteAnimationFrame(animation, frame);
        }

        /// <summary>
        /// A 180-degree turn about Y mirrors the whole actor, including the anchor and visual
        /// centre positions derived from the sprite child.
        /// </summary>
        public void SetFlipped(bool flipped)
        {
            cachedTransform.localEulerAngles = new Vector3(0.0f, flipped ? 180.0f : 0.0f, 0.0f);
        }

        /// <summary>
        /// Leaves the last frame on screen. Update then only refreshes depth and material
        /// properties.
        /// </summary>
        public void StopAnimation()
        {
            currentAnimation = null;
        }

        /// <summary>
        /// A dead actor is put back on its final death frame instead of returning to idle.
        /// </summary>
        public void GoToIdleState()
        {
            if (State == UnitActorState.Dead)
                GoToDeadState();
            else
                State = UnitActorState.Idle;
        }

        /// <summary>
        /// Stops any coroutine first so a transition cannot overwrite the death pose. The Dead
        /// setter starts the death clip through SetAnimation, so currentAnimation is cleared again
        /// afterwards, and the final frame is frozen in place of playback.
        /// </summary>
        public void GoToDeadState()
        {
            currentAnimation = null;

            if (currentAnimationCoroutine != null)
                StopCoroutine(currentAnimationCoroutine);

            currentAnimationCoroutine = null;

            State = UnitActorState.Dead;

            currentAnimation = null;
            currentAnimationCoroutine = null;

            if (deathAnimation != null)
                SetSpriteAnimationFrame(deathAnimation, deathAnimation.frames.Count - 1);
        }

        /// <summary>
        /// Falls back to regular camping when no mission-select clip exists. For example, with min
        /// 5 and max 10 at Time.time 100, the occasional clip becomes due at a random time between
        /// 105 and 110.
        /// </summary>
        public void GoToCampingIdleState(bool isMissionSelect = false)
        {
            if (State == UnitActorState.Dead)
                return;

            if (isMissionSelect && campingIdleAnimationMissionSelect != null)
            {
                campingIdleAnimationSwitchTime = Time.time + UnityEngine.Random.Range(campingIdleAnimationMinMaxTimesMissionSelect.x, campingIdleAnimationMinMaxTimesMissionSelect.y);
                State = UnitActorState.CampingMissionSelect;
            }
            else
            {
                campingIdleAnimationSwitchTime = Time.time + UnityEngine.Random.Range(campingIdleAnimationMinMaxTimes.x, campingIdleAnimationMinMaxTimes.y);
                State = UnitActorState.Camping;
            }
        }

        /// <summary>
        /// Ignored once dead. Otherwise the Executing pose is shown only if State is Idle.
        /// </summary>
        public void GoToExecutingIdleState()
        {
            if (State == UnitActorState.Dead)
                return;

            IdleState = UnitActorIdleState.Executing;
        }

        /// <summary>
        /// IdleState is set first, and its refresh runs only if State is already Idle.
        /// GoToIdleState then assigns State, which refreshes again, or keeps a dead actor frozen.
        /// </summary>
        public void GoToFullIdleState()
        {
            IdleState = UnitActorIdleState.Idle;
            GoToIdleState();
        }

        /// <summary>
        /// Maps combat state and active effects to an IdleState plus clip overrides. Precedence
        /// runs Dying, then Executing, then the first mapped or Defending effect found scanning
        /// from the end of the collection, then Recovering, and otherwise Idle. Setting IdleState
        /// last triggers the visual refresh once all clip fields are ready.
        /// </summary>
        public void RefreshUnitIdleAnimation(CombatUnit.UnitState state, CombatPowerExecution powerExecution, GameElementCollection<CombatUnitEffect>.ReadOnlyCollection effects)
        {
            if (unitAsset == null)
                return;

            customExecutingAnimation = null;
            customEffectAnimation = null;
            customEffectEntryAnimation = null;
            customEffectExitAnimation = null;

            currentHitBackAnimation = hitBackAnimation;
            currentHitDownAnimation = hitDownAnimation;
            currentExecutingAnimation = executingAnimation;
            currentRecoveringAnimation = recoveringAnimation;
            currentDefendingAnimation = defendingAnimation;
            currentRecoveryToIdleAnimation = recoveryToIdleAnimation;
            currentDeathTimeline = deathTimeline;

            // Dying
            if (state == CombatUnit.UnitState.Dying)
            {
                IdleState = UnitActorIdleState.Dying;
                return;
            }
            // Executing
            else if(state == CombatUnit.UnitState.Executing)
            {
                // The power's mapped clip becomes the default custom clip. An effect override
                // found below replaces it.
                string powerID = powerExecution.power.Power.Power.ID;
                if (unitAsset.powerAnimationMapping.ContainsKey(powerID))
                    customExecutingAnimation = unitAsset.powerAnimationMapping[powerID].powerExecutingAnimation;

                int count = effects.Count;
                // Scans from the last effect backwards and stops at the first mapped effect whose
                // executing clip is non-null. A mapped effect with a null clip is passed over.
                for (int i = count - 1; i >= 0; i--)
                {
                    // Overrides
                    var effect = effects[i].Effect.Effect;
                    if (unitAsset.effectAnimationMapping.ContainsKey(effect.ID))
                    {
                        var animation = unitAsset.effectAnimationMapping[effect.ID].effectExecutingAnimation;
                        if (animation != null)
                        {
                            customExecutingAnimation = animation;
                            break;
                        }
                    }
                }

                IdleState = UnitActorIdleState.Executing;
                return;
            }
            // Effect
            else 
            {
                // Each effect is checked for a mapping and then for the Defending category before
                // the scan moves to the previous one. Whichever condition an effect nearer the end
                // meets decides the pose.
                int count = effects.Count;
                for (int i = count - 1; i >= 0; i--)
                {
                    // Overrides
                    var effect = effects[i].Effect.Effect;
                    if (unitAsset.effectAnimationMapping.ContainsKey(effect.ID))
                    {
                        customEffectAnimation = unitAsset.effectAnimationMapping[effect.ID].effectStateAnimation;
                        customEffectEntryAnimation = unitAsset.effectAnimationMapping[effect.ID].idleToEffectAnimation;
                        customEffectExitAnimation = unitAsset.effectAnimationMapping[effect.ID].effectToIdleAnimation;
                        
                        // Each override falls back to its base clip when the mapping leaves it
                        // null, so hits and deaths under an effect still have clips.
                        currentHitBackAnimation = unitAsset.effectAnimationMapping[effect.ID].effectHitBackAnimation ?? hitBackAnimation;
                        currentHitDownAnimation = unitAsset.effectAnimationMapping[effect.ID].effectHitDownAnimation ?? hitDownAnimation;
                        currentExecutingAnimation = unitAsset.effectAnimationMapping[effect.ID].effectExecutingAnimation ?? executingAnimation;
                        currentRecoveringAnimation = unitAsset.effectAnimationMapping[effect.ID].effectRecoveringAnimation ?? recoveringAnimation;
                        currentDefendingAnimation = unitAsset.effectAnimationMapping[effect.ID].effectDefendingAnimation ?? defendingAnimation;
                        currentRecoveryToIdleAnimation = unitAsset.effectAnimationMapping[effect.ID].effectRecoveryToIdleAnimation ?? recoveryToIdleAnimation;
                        currentDeathTimeline = unitAsset.effectAnimationMapping[effect.ID].effectDeathTimeline ?? deathTimeline;

                        // Assigned after every clip field so that the refresh triggered by the
                        // setter sees the effect's clips.
                        IdleState = UnitActorIdleState.CustomEffect;

                        return;
                    }

                    // Fallback - detect Defending effect
                    var category = effect.AnimationCategory;
                    if (category == Effect.EffectAnimationCategory.Defending)
                    {
                        IdleState = UnitActorIdleState.Defending;
                        return;
                    }
                }

                // Recovering
                if (state == CombatUnit.UnitState.Recovering)
                    IdleState = UnitActorIdleState.Recovering;
                else
                    IdleState = UnitActorIdleState.Idle;
            }
        }

        /// <summary>
        /// Returns whether the current IdleState matches what RefreshUnitIdleAnimation would choose
        /// for the same inputs when an asset is loaded, and changes nothing. For Executing it
        /// checks only the pose, not which clip is used.
        /// </summary>
        public bool IsIdleStateCorrect(CombatUnit.UnitState state, GameElementCollection<CombatUnitEffect>.ReadOnlyCollection effects)
        {
            // Dying
            if (state == CombatUnit.UnitState.Dying)
            {
                return IdleState == UnitActorIdleState.Dying;
            }
            // Executing
            else if (state == CombatUnit.UnitState.Executing)
            {
                if (IdleState != UnitActorIdleState.Executing)
                    return false;

                return true;
            }
            // Effect
            else
            {
                int count = effects.Count;
                for (int i = count - 1; i >= 0; i--)
                {
                    // Overrides
                    var effect = effects[i].Effect.Effect;
                    if (unitAsset != null && unitAsset.effectAnimationMapping.ContainsKey(effect.ID))
                        return IdleState == UnitActorIdleState.CustomEffect;

                    // Fallback - detect Defending effect
                    var category = effect.AnimationCategory;
                    if (category == Effect.EffectAnimationCategory.Defending)
                        return IdleState == UnitActorIdleState.Defending;
                }

                // Recovering
                if (state == CombatUnit.UnitState.Recovering)
                    return IdleState == UnitActorIdleState.Recovering;
                else
                    return IdleState == UnitActorIdleState.Idle;
            }
        }

        /// <summary>
        /// Stops any running animation coroutine and starts the summon sequence.
        /// </summary>
        public void PlaySummonAnimation()
        {
            DoAnimationCoroutine(PlaySummonCoroutine());
        }

        /// <summary>
        /// Uses the effective hit clip, so an active effect's hit-back override applies.
        /// </summary>
        public void PlayHitBackAnimation()
        {
            DoAnimationCoroutine(PlayHitCoroutine(currentHitBackAnimation));
        }

        public void PlayHitDownAnimation()
        {
            DoAnimationCoroutine(PlayHitCoroutine(currentHitDownAnimation));
        }

        /// <summary>
        /// The Dead setter starts the death clip, but the renderer object is then deactivated, so
        /// nothing of it shows. removed keeps Visible from turning back on until Revive.
        /// </summary>
        public void Remove()
        {
            State = UnitActorState.Dead;

            removed = true;
            Visible = false;
        }

        /// <summary>
        /// With a death clip the actor stays visible, frozen on the clip's last frame. Without one
        /// it is removed and hidden at once.
        /// </summary>
        public void RemoveByDeath()
        {
            if (deathAnimation != null)
                DoAnimationCoroutine(PlayDeathCoroutine());
            else
                Remove();
        }

        /// <summary>
        /// Entering Idle re-runs the idle refresh with whatever IdleState was last stored.
        /// </summary>
        public void Revive()
        {
            State = UnitActorState.Idle;

            removed = false;
            Visible = true;
        }

        /// <summary>
        /// Moves the ghost trail under the same parent so it follows the actor. It reparents the
        /// trail's own parent object if there is one, and otherwise hands the new parent to the
        /// trail.
        /// </summary>
        public void SetParent(Transform transform, bool worldPositionStays = false)
        {
            cachedTransform.SetParent(transform, worldPositionStays);

            var trailParent = spriteTrail.GetTrailParent();
            if (trailParent != null)
                trailParent.SetParent(transform);
            else
                spriteTrail.SetTrailParent(transform);
        }

        /// <summary>
        /// DOComplete finishes any running DOTween tween on the root instantly, so tweens do not
        /// stack. The root then snaps to guardPosition and tweens back to its previous position
        /// over 0.5 s with an ease that starts slow and speeds up.
        /// </summary>
        public void PlayGuardAnimation(Vector3 guardPosition)
        {
            cachedTransform.DOComplete();

            var position = cachedTransform.position;
            cachedTransform.position = guardPosition;
            cachedTransform.DOMove(position, 0.50f).SetEase(Ease.InExpo);
        }

        /// <summary>
        /// Tweens the root back to its parent's origin. A pending tween is completed first.
        /// </summary>
        public void PlayReturnAnimation(float time = 0.50f)
        {
            cachedTransform.DOComplete();
            cachedTransform.DOLocalMove(Vector3.zero, time).SetEase(Ease.InOutQuad);
        }

        /// <summary>
        /// Swaps the shared material and turns on shadows. This does not set Is3D, and
        /// UpdateSpriteDepth checks only that flag when deciding whether to skip 2D depth.
        /// </summary>
        public void ConfigureFor3D()
        {
            spriteRenderer.sharedMaterial = material3D;
            spriteRenderer.receiveShadows = true;
            spriteRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        /// <summary>
        /// Does nothing when no outline component is assigned.
        /// </summary>
        public void SetOutlineEffect(OutlineEffect outlineEffect)
        {
            if (outline != null)
                outline.SetOutlineEffect(outlineEffect);
        }

        /// <summary>
        /// Enables the outline used to indicate target and state
        /// </summary>
        /// <param name="doEnable">true to enable, false to disable</param>
        /// <param name="outlineType">Usually the state of the unit</param>
        /// <param name="overrideOutlineColour">In the case that you'd like to use the AllyTarget colour for MouseHover instead of the EnemyTarget colour, use this</param>
        public void EnableOutline(bool doEnable, OutlineType outlineType, OutlineType overrideOutlineColour = OutlineType.EnemyTarget)
        {
            // The colours live in the OutlineEffect's lineColor slots, and Configure takes that
            // effect from a controller, so actors given the same effect share them. A slot is
            // recoloured even when the outline is being disabled. For example, MouseHover with
            // override AllyTarget writes the hover colour to lineColor1, and the outline then uses
            // index 1.
            if (outline != null)
            {
                // Records the type as requested, before hover and inspect are remapped below.
                CurrentOutlineType = doEnable ? outlineType : OutlineType.None;

                if (outline.OutlineEffect != null)
                {
                    switch (outlineType)
                    {
                        case OutlineType.EnemyTarget:
                            outline.OutlineEffect.lineColor0 = UIColours.OUTLINE_ENEMY_TARGET_COLOUR;
                            break;
                        case OutlineType.AllyTarget:
                            outline.OutlineEffect.lineColor1 = UIColours.OUTLINE_ALLY_TARGET_COLOUR;
                            break;
                        case OutlineType.Self:
                            outline.OutlineEffect.lineColor2 = UIColours.OUTLINE_ACTIVE_UNIT_COLOUR;
                            break;
                        case OutlineType.MouseHover:
                            if (overrideOutlineColour == OutlineType.AllyTarget)
                            {
                                outline.OutlineEffect.lineColor1 = UIColours.OUTLINE_MOUSE_HOVER_COLOUR;
                                outlineType = OutlineType.AllyTarget;
                            }
                            else
                            {
                                outline.OutlineEffect.lineColor0 = UIColours.OUTLINE_MOUSE_HOVER_COLOUR;
                                outlineType = OutlineType.EnemyTarget;
                            }
                            break;
                        case OutlineType.MouseInspect:
                            if (overrideOutlineColour == OutlineType.AllyTarget)
                            {
                                outline.OutlineEffect.lineColor1 = UIColours.OUTLINE_MOUSE_CAN_INSPECT_COLOUR;
                                outlineType = OutlineType.AllyTarget;
                            }
                            else
                            {
                                outline.OutlineEffect.lineColor0 = UIColours.OUTLINE_MOUSE_CAN_INSPECT_COLOUR;
                                outlineType = OutlineType.EnemyTarget;
                            }
                            break;
                    }
                }

                outline.enabled = doEnable;
                // outlineType now holds the remapped slot for hover and inspect, so the index
                // matches the slot coloured above.
                outline.color = (int)outlineType;
            }
        }

        /// <summary>
        /// Restores all three shared slots to their target colours after hover or inspect has
        /// borrowed them. It requires outline and its OutlineEffect to be assigned.
        /// </summary>
        public void RevertOutlineColoursToDefault()
        {
            outline.OutlineEffect.lineColor0 = UIColours.OUTLINE_ENEMY_TARGET_COLOUR;
            outline.OutlineEffect.lineColor1 = UIColours.OUTLINE_ALLY_TARGET_COLOUR;
            outline.OutlineEffect.lineColor2 = UIColours.OUTLINE_ACTIVE_UNIT_COLOUR;
        }

        /// <summary>
        /// White leaves the sprite's colours unchanged; the disabled colour tints the whole sprite.
        /// </summary>
        public void SetDisabledTint(bool doEnable)
        {
            spriteRenderer.color = doEnable ? UIColours.UNIT_ACTOR_DISABLED_COLOUR : Color.white;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// An empty clip counts as missing, so every cached clip has at least one frame to index
        /// and time.
        /// </summary>
        private void ConfigureAnimation(SpriteAnimationAsset spriteAnimation, ref SpriteAnimationAsset animation)
        {
            if (spriteAnimation != null && spriteAnimation.frames.Count > 0)
                animation = spriteAnimation;
            else
                animation = null;
        }

        /// <summary>
        /// Every case queues a transition without stopping the running coroutine, so a hit or
        /// summon in progress finishes first. When the component is inactive, the fallback sets the
        /// target clip directly. Dying reuses the recovering pose, and only the recovering and
        /// custom-effect poses register an exit clip.
        /// </summary>
        private void RefreshIdleAnimation()
        {
            switch (idleState)
            {
                default: return;
                case UnitActorIdleState.Idle:
                    DoAnimationCoroutine(TransitionToIdleAnimation(null, idleAnimation, null), false, () =>
                    {
                        SetIdleAnimation(idleAnimation, null);
                    });
                    return;
                case UnitActorIdleState.Executing:
                    DoAnimationCoroutine(TransitionToIdleAnimation(null, customExecutingAnimation ?? currentExecutingAnimation ?? idleAnimation, null), false, () =>
                    {
                        SetIdleAnimation(customExecutingAnimation ?? currentExecutingAnimation ?? idleAnimation, null);
                    });
                    return;
                case UnitActorIdleState.Recovering:
                    DoAnimationCoroutine(TransitionToIdleAnimation(null, currentRecoveringAnimation ?? idleAnimation, currentRecoveryToIdleAnimation), false, () =>
                    {
                        SetIdleAnimation(currentRecoveringAnimation ?? idleAnimation, currentRecoveryToIdleAnimation);
                    });
                    return;
                case UnitActorIdleState.Defending:
                    DoAnimationCoroutine(TransitionToIdleAnimation(null, currentDefendingAnimation ?? idleAnimation, null), false, () =>
                    {
                        SetIdleAnimation(currentDefendingAnimation ?? idleAnimation, null);
                    });
                    return;
                case UnitActorIdleState.CustomEffect:
                    DoAnimationCoroutine(TransitionToIdleAnimation(customEffectEntryAnimation, customEffectAnimation ?? idleAnimation, customEffectExitAnimation), false, () =>
                    {
                        SetIdleAnimation(customEffectAnimation ?? idleAnimation, customEffectExitAnimation);
                    });
                    return;
                case UnitActorIdleState.Dying:
                    DoAnimationCoroutine(TransitionToIdleAnimation(null, currentRecoveringAnimation ?? idleAnimation, null), false, () =>
                    {
                        SetIdleAnimation(currentRecoveringAnimation ?? idleAnimation, null);
                    });
                    return;
            }
        }

        /// <summary>
        /// Unity cannot start a coroutine on an inactive behaviour. In that case the routine is
        /// dropped and the fallback action applies the end result directly.
        /// </summary>
        private void DoAnimationCoroutine(IEnumerator routine, bool killCurrentAnimation = true, Action ifDisabledRoutine = null)
        {
            if (killCurrentAnimation)
            {
                if (currentAnimationCoroutine != null)
                {
                    StopCoroutine(currentAnimationCoroutine);
                    currentAnimationCoroutine = null;
                }
            }

            if (isActiveAndEnabled)
                currentAnimationCoroutine = StartCoroutine(routine);
            else ifDisabledRoutine?.Invoke();
        }

        /// <summary>
        /// Summon state keeps State changes from starting clips, while Update still plays the clips
        /// this coroutine sets. It waits for an asset that may still be loading.
        /// </summary>
        private IEnumerator PlaySummonCoroutine()
        {
            State = UnitActorState.Summon;

            yield return new WaitUntil(() => { return unitAsset != null; });

            // A summon timeline, when the asset has one, takes priority over the summon-to-idle
            // clip.
            if (unitAsset.summonTimeline != null)
            {
                yield return CombatController.PlayAuxiliaryAnimation(this, unitAsset.summonTimeline);
            }
            else
            {
                yield return PlayAnimation(summonToIdleAnimation);
            }

            // GoToIdleState follows so the pose matching the stored IdleState replaces plain idle.
            SetAnimation(idleAnimation);
            GoToIdleState();
            currentAnimationCoroutine = null;
        }

        /// <summary>
        /// The pose captured before the hit is reassigned afterwards. The IdleState setter then
        /// re-runs the idle refresh, which swaps the hit clip back out.
        /// </summary>
        private IEnumerator PlayHitCoroutine(SpriteAnimationAsset hitAnimation)
        {
            var previousIdleState = IdleState;

            yield return PlayAnimation(hitAnimation);

            IdleState = previousIdleState;
            currentAnimationCoroutine = null;
        }

        /// <summary>
        /// The Dead setter starts the death clip, and Update plays it unlooped. The wait lasts
        /// frames divided by fps; for example, 24 frames at 12 fps is 2 seconds. The last frame is
        /// then frozen by clearing currentAnimation.
        /// </summary>
        private IEnumerator PlayDeathCoroutine()
        {
            State = UnitActorState.Dead;

            yield return Tools.GetPooledWaitForSeconds(deathAnimation.frames.Count / deathAnimation.fps);

            currentAnimation = null;
            currentAnimationCoroutine = null;
            
            SetSpriteAnimationFrame(deathAnimation, deathAnimation.frames.Count - 1);
        }

        /// <summary>
        /// Waits while the shared slot is set. If the target is already playing, nothing replays,
        /// but the new exit clip is still recorded. Otherwise the previous pose's exit clip plays,
        /// then this pose's entry clip, then the target loop.
        /// </summary>
        private IEnumerator TransitionToIdleAnimation(SpriteAnimationAsset entryAnimation, SpriteAnimationAsset targetAnimation, SpriteAnimationAsset exitAnimation)
        {
            while (currentAnimationCoroutine != null)
                yield return null;

            if (currentAnimation != targetAnimation)
            {
                yield return PlayAnimation(pendingExitAnimation);
                yield return PlayAnimation(entryAnimation);

                SetAnimation(targetAnimation);
            }

            // Set after SetAnimation because SetAnimation clears pendingExitAnimation.
            pendingExitAnimation = exitAnimation;
            currentAnimationCoroutine = null;
        }

        /// <summary>
        /// A null clip yields nothing, so a missing entry or exit step is skipped instantly.
        /// </summary>
        private IEnumerator PlayAnimation(SpriteAnimationAsset animation)
        {
            if (animation != null)
            { 
                SetAnimation(animation);
                // Set after SetAnimation because Refresh turns looping on. With it off, Update
                // holds the final frame until the wait ends.
                currentAnimationLoop = false;

                yield return Tools.GetPooledWaitForSeconds(animation.frames.Count / animation.fps);
            }
        }
        
        /// <summary>
        /// The order matters: SetAnimation clears pendingExitAnimation, so the exit clip has to be
        /// stored afterwards.
        /// </summary>
        private void SetIdleAnimation(SpriteAnimationAsset targetAnimation, SpriteAnimationAsset exitAnimation)
        {
            SetAnimation(targetAnimation);
            pendingExitAnimation = exitAnimation;
        }

        /// <summary>
        /// A non-null clip restarts at frame 0 and plays its audio clip when a world controller
        /// exists and the component is active. A null clip shows the static sprite. In both cases
        /// the pending exit clip is cleared.
        /// </summary>
        private void SetAnimation(SpriteAnimationAsset unitAnimation, bool killCurrentAnimation = false)
        {
            if (killCurrentAnimation)
            {
                if (currentAnimationCoroutine != null)
                {
                    StopCoroutine(currentAnimationCoroutine);
                    currentAnimationCoroutine = null;
                }
            }    

            if (unitAnimation != null)
            {
                currentAnimation = unitAnimation;
                Refresh();

                if (WorldController != null && isActiveAndEnabled && unitAnimation.audioClip != null)
                    StartCoroutine(WorldController.PlayAudioForSpriteAnimation(unitAnimation));
            }
            else
            {
                currentAnimation = null;
                SetSprite(sprite);
            }

            pendingExitAnimation = null;
        }

        /// <summary>
        /// currentSprite is kept even when the renderer is blanked. The fixed pivot of (0, -1)
        /// raises the sprite child by half the sprite's height.
        /// </summary>
        private void SetSprite(Sprite sprite)
        {
            spriteRenderer.sprite = spriteAnimationDisabled ? null : sprite;
            currentSprite = sprite;
            SetPivot(new Vector2(0.0f, -1.0f));
        }

        /// <summary>
        /// Shared frame update used by Update, Refresh, SetFrame and the death freezes. It sets the
        /// sprite, colour map, pivot, anchors, depth and material block. An out-of-range index logs
        /// an error and clears the sprite.
        /// </summary>
        private void SetSpriteAnimationFrame(SpriteAnimationAsset spriteAnimation, int frame)
        {
            if (frame >= 0 && frame < spriteAnimation.frames.Count)
            {
                spriteRenderer.sprite = spriteAnimationDisabled ? null : spriteAnimation.frames[frame];
                currentSprite = spriteAnimation.frames[frame];
            }
            else
            {
                Debug.LogErrorFormat("{0} does not contain a frame at index {1}", spriteAnimation, frame);
                spriteRenderer.sprite = null;
                currentSprite = null;
            }

            // Colour maps are used only while a palette is assigned, and only for frames that have
            // a map entry.
            if (colorPalette != null && frame >= 0 && frame < spriteAnimation.colorMaps.Count)
                colorMap = spriteAnimation.colorMaps[frame];
            else
                colorMap = null;

            SetPivot(spriteAnimation.pivot);
            
            // A zero anchor counts as unset and keeps the previous value, except right after
            // configuration, when initializeAnchor forces one write.
            if (spriteAnimation.anchor != Vector2.zero || initializeAnchor)
                SetAnchor(spriteAnimation.anchor);

            if (spriteAnimation.visualCenter != Vector2.zero || initializeVisualCenter)
                SetVisualCenter(spriteAnimation.visualCenter);

            UpdateSpriteDepth();
            UpdateMaterialProperties(materialPropertyBlock);
        }

        /// <summary>
        /// Needs the renderer's sprite for its size. If the sprite is null, the anchor is left as
        /// it was and initializeAnchor stays set, so a later frame retries. For example, a 64x96 px
        /// sprite at 32 ppu with anchor (0.5, 1) gives (0.5, 1.5, 0).
        /// </summary>
        private void SetAnchor(Vector2 anchor)
        {
            if (spriteRenderer.sprite != null)
            {
                var rect = spriteRenderer.sprite.rect;
                var pixelsPerUnit = spriteRenderer.sprite.pixelsPerUnit;
                localAnchor = new Vector3(rect.width / pixelsPerUnit * (anchor.x) * 0.5f, rect.height / pixelsPerUnit * (anchor.y) * 0.5f, 0.0f);
                initializeAnchor = false;
            }
        }

        /// <summary>
        /// Same calculation and retry rule as SetAnchor, applied to the visual centre.
        /// </summary>
        private void SetVisualCenter(Vector2 visualCenter)
        {
            if (spriteRenderer.sprite != null)
            {
                var rect = spriteRenderer.sprite.rect;
                var pixelsPerUnit = spriteRenderer.sprite.pixelsPerUnit;
                localVisualCenter = new Vector3(rect.width / pixelsPerUnit * visualCenter.x * 0.5f, rect.height / pixelsPerUnit * visualCenter.y * 0.5f, 0.0f);
                initializeVisualCenter = false;
            }
        }

        /// <summary>
        /// Moves the sprite child opposite to the pivot, and uses the child's x scale for both
        /// axes. For example, a 64x64 px sprite at 32 ppu with pivot (0, -1) and scale 1 gets
        /// localPosition (0, 1, 0).
        /// </summary>
        private void SetPivot(Vector2 pivot)
        {
            currentPivot = pivot;

            if (spriteRenderer.sprite != null)
            {
                var rect = spriteRenderer.sprite.rect;
                var pixelsPerUnit = spriteRenderer.sprite.pixelsPerUnit;
                cachedSpriteTransform.localPosition = -new Vector3(rect.width / pixelsPerUnit * currentPivot.x * 0.5f, rect.height / pixelsPerUnit * currentPivot.y * 0.5f, 0.0f) * cachedSpriteTransform.localScale.x;
            }
        }

        /// <summary>
        /// Restarts the clip looped at frame 0 and shows that frame immediately, rather than
        /// waiting for the next Update.
        /// </summary>
        private void Refresh()
        {
            if (currentAnimation != null)
            {
                currentAnimationFrameCount = currentAnimation.frames.Count;
                currentAnimationTime = 0.0f;
                currentAnimationLoop = true;

                SetSpriteAnimationFrame(currentAnimation, 0);
            }
        }

        /// <summary>
        /// Applies only to 2D actors with a sprite. It sets z to y times 0.01 and the sorting order
        /// to y times -100, truncated, plus the offset, so lower units draw in front. For example,
        /// y 1.234 with offset 3 gives z 0.01234 and order -120; the trail copies the order.
        /// </summary>
        private void UpdateSpriteDepth()
        {
            if (spriteRenderer.sprite != null && !Is3D)
            {
                var position = cachedTransform.transform.position;

                var cachedSpriteTransformPosition = cachedSpriteTransform.position;
                cachedSpriteTransformPosition.z = position.y * 0.01f;
                cachedSpriteTransform.position = cachedSpriteTransformPosition;

                var orderInSortingLayer = (int)(position.y * -100.0f);
                spriteRenderer.sortingOrder = orderInSortingLayer + sortingOffset;
                spriteTrail.m_OrderInSortingLayer = spriteRenderer.sortingOrder;
            }
        }

        /// <summary>
        /// Runs from Update while camping. After the switch time passes, it waits for the idle
        /// loop's last frame before starting the occasional clip, then returns to idle on the
        /// occasional clip's last frame and rolls a new time. For example, 8 frames at 8 fps at t
        /// 0.9 gives frame 7, the last one.
        /// </summary>
        private void UpdateCampingIdle()
        {
            if (state == UnitActorState.Camping || state == UnitActorState.CampingMissionSelect)
            {
                var occasionalAnimation = state == UnitActorState.Camping ? campingOccasionalIdleAnimation : campingOccasionalIdleAnimationMissionSelect;

                if (occasionalAnimation != null)
                {
                    if (!campingSwitchToOccasionalAnimation && !campingIsOccasionalAnimationPlaying && Time.time >= campingIdleAnimationSwitchTime)
                    {
                        campingSwitchToOccasionalAnimation = true;
                    }
                    else if (campingSwitchToOccasionalAnimation && !campingIsOccasionalAnimationPlaying)
                    {
                        // SetAnimation leaves clips looped, so the end of a cycle is detected by
                        // the wrapped frame index rather than by a clamp.
                        var currentFrame = (int)(currentAnimationTime * currentAnimation.fps % currentAnimationFrameCount);
                        if (currentFrame >= currentAnimationFrameCount - 1)
                        {
                            campingIsOccasionalAnimationPlaying = true;
                            campingSwitchToOccasionalAnimation = false;

                            SetAnimation(occasionalAnimation);
                        }
                    }
                    else if (campingIsOccasionalAnimationPlaying)
                    {
                        var currentFrame = (int)(currentAnimationTime * currentAnimation.fps % currentAnimationFrameCount);
                        if (currentFrame >= currentAnimationFrameCount - 1)
                        {
                            campingIsOccasionalAnimationPlaying = false;

                            if (state == UnitActorState.Camping)
                            {
                                campingIdleAnimationSwitchTime = Time.time + UnityEngine.Random.Range(campingIdleAnimationMinMaxTimes.x, campingIdleAnimationMinMaxTimes.y);
                                SetAnimation(campingIdleAnimation);
                            }
                            else
                            {
                                campingIdleAnimationSwitchTime = Time.time + UnityEngine.Random.Range(campingIdleAnimationMinMaxTimesMissionSelect.x, campingIdleAnimationMinMaxTimesMissionSelect.y);
                                SetAnimation(campingIdleAnimationMissionSelect);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Palette used ahead of colorPalette while non-null; SetPreviewColorPalette sets it.
        /// </summary>
        private Texture2D previewColorPalette;

        /// <summary>
        /// Reads the renderer's existing block first so other properties are kept, then writes the
        /// sprite and colour-map UV coordinates and the textures. The palette precedence is
        /// preview, then regular, then a black texture.
        /// </summary>
        private void UpdateMaterialProperties(MaterialPropertyBlock materialPropertyBlock)
        {
            var colorPalette = previewColorPalette != null ? previewColorPalette : this.colorPalette != null ? this.colorPalette : Texture2D.blackTexture;

            spriteRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetVector("_MainTex_Coords", spriteRenderer.sprite.Coords());
            materialPropertyBlock.SetTexture("_ColorMapTex", colorMap != null ? colorMap.texture : Texture2D.blackTexture);
            materialPropertyBlock.SetVector("_ColorMapTex_Coords", colorMap.Coords());
            materialPropertyBlock.SetTexture("_ColorPaletteTex", colorPalette);
            materialPropertyBlock.SetFloat("_ColorPaletteSize", 16.0f);
            spriteRenderer.SetPropertyBlock(materialPropertyBlock);
        }

        /// <summary>
        /// Completes the asynchronous Configure with the same caching as the asset overload. It
        /// then re-enables the renderer and resumes whichever mode was entered during loading. The
        /// callback runs before the event, and UnitAssetLoaded becomes true only after both, so
        /// handlers still see it as false.
        /// </summary>
        private void OnUnitAssetLoaded(UnitAsset unitAsset)
        {
            this.unitAsset = unitAsset;
            
            ConfigureAnimation(unitAsset.idleSpriteAnimation, ref idleAnimation);
            ConfigureAnimation(unitAsset.executingSpriteAnimation, ref executingAnimation);
            ConfigureAnimation(unitAsset.recoveringSpriteAnimation, ref recoveringAnimation);
            ConfigureAnimation(unitAsset.defendingSpriteAnimation, ref defendingAnimation);
            ConfigureAnimation(unitAsset.recoveryToIdleAnimation, ref recoveryToIdleAnimation);
            ConfigureAnimation(unitAsset.summonToIdleAnimation, ref summonToIdleAnimation);
            ConfigureAnimation(unitAsset.hitBackSpriteAnimation, ref hitBackAnimation);
            ConfigureAnimation(unitAsset.hitDownSpriteAnimation, ref hitDownAnimation);
            ConfigureAnimation(unitAsset.deathAnimation, ref deathAnimation);
            ConfigureAnimation(unitAsset.campingIdleAnimation, ref campingIdleAnimation);
            ConfigureAnimation(unitAsset.campingOccasionalIdleAnimation, ref campingOccasionalIdleAnimation);
            ConfigureAnimation(unitAsset.campingIdleAnimationMissionSelect, ref campingIdleAnimationMissionSelect);
            ConfigureAnimation(unitAsset.campingOccasionalIdleAnimationMissionSelect, ref campingOccasionalIdleAnimationMissionSelect);

            deathTimeline = unitAsset.deathTimeline;
            campingIdleAnimationMinMaxTimes = new Vector2(unitAsset.switchToOccasionalIdleMin, unitAsset.switchToOccasionalIdleMax);
            campingIdleAnimationMinMaxTimesMissionSelect = new Vector2(unitAsset.switchToOccasionalIdleMinMissionSelect, unitAsset.switchToOccasionalIdleMaxMissionSelect);

            currentHitBackAnimation = hitBackAnimation;
            currentHitDownAnimation = hitDownAnimation;
            currentExecutingAnimation = executingAnimation;
            currentRecoveringAnimation = recoveringAnimation;
            currentDefendingAnimation = defendingAnimation;
            currentRecoveryToIdleAnimation = recoveryToIdleAnimation;
            currentDeathTimeline = deathTimeline;
            sprite = unitAsset.sprite;

            initializeAnchor = true;
            initializeVisualCenter = true;

            spriteAnimationDisabled = false;
            currentSprite = null;

            spriteRenderer.enabled = true;

            // Camping entered before the load had no clips. Entering it again rolls a new switch
            // time and starts the clip that has just loaded.
            if (State == UnitActorState.Camping)
                GoToCampingIdleState(false);
            else if (State == UnitActorState.CampingMissionSelect)
                GoToCampingIdleState(true);
            else
                GoToIdleState();

            ui.SetVisible(true);

            if (loadingParticleSystem != null)
                loadingParticleSystem.Stop(true);

            if (ShowLoadingParticleSystems && loadedParticleSystem != null)
            {
                // The first time, activating the object starts the system; on later loads it is
                // replayed instead.
                if (!loadedParticleSystem.gameObject.activeSelf)
                    loadedParticleSystem.gameObject.SetActive(true);
                else
                    loadedParticleSystem.Play(true);
            }

            // The callback is cleared after use so a later load does not run it again.
            onUnitAssetLoadedCallback?.Invoke();
            onUnitAssetLoadedCallback = null;

            onUnitAssetLoaded(this);

            UnitAssetLoaded = true;
        }
        #endregion

        #region Unity methods
        /// <summary>
        /// All particle systems start hidden; loading, loading-complete and visibility changes turn
        /// them on later.
        /// </summary>
        private void Awake()
        {
            if (loadingParticleSystem)
                loadingParticleSystem.gameObject.SetActive(false);

            if (loadedParticleSystem)
                loadedParticleSystem.gameObject.SetActive(false);

            if (invisibleParticleSystem)
                invisibleParticleSystem.gameObject.SetActive(false);
        }

        /// <summary>
        /// In TimelineAnimation mode, SetFrame supplies the frames. Otherwise the frame is time
        /// times fps, wrapped when looping or held on the last frame. For example, 6 frames at 10
        /// fps at t 0.75 gives 7.5, which is frame 1 when looping and frame 5 when not.
        /// </summary>
        private void Update()
        {
            if (state != UnitActorState.TimelineAnimation && currentAnimation != null)
            {
                var frame = currentAnimationTime * currentAnimation.fps;
                if (currentAnimationLoop)
                    frame %= currentAnimationFrameCount;
                else
                    frame = frame.ClampMax(currentAnimationFrameCount - 1);

                SetSpriteAnimationFrame(currentAnimation, (int)frame);

                // Time advances after drawing, so frame 0 is shown on the first update after a
                // clip starts.
                currentAnimationTime += Time.deltaTime;

                if (state == UnitActorState.Camping || state == UnitActorState.CampingMissionSelect)
                    UpdateCampingIdle();
            }
            else
            {
                // Without a playing clip, depth and material are still refreshed, so a frozen
                // frame keeps sorting correctly as the actor moves.
                UpdateSpriteDepth();
                UpdateMaterialProperties(materialPropertyBlock);
            }
            
            // Caps the trail's z position at 0.35 above the actor's current z.
            spriteTrail.m_ZMoveMax = cachedTransform.position.z + 0.35f;
        }

        /// <summary>
        /// Enabling or disabling the behaviour updates the sorter registration, together with the
        /// Visible flag.
        /// </summary>
        private void OnEnable()
        {
            isUnitActorEnabled = true;
            RefreshSpriteSorter();
        }

        private void OnDisable()
        {
            isUnitActorEnabled = false;
            RefreshSpriteSorter();
        }

        /// <summary>
        /// Editor hook that replays the clip from frame 0 and rebuilds material properties in a
        /// fresh block.
        /// </summary>
        private void OnValidate()
        {
            if (currentAnimation != null)
                Refresh();

            var unitActorMaterialPropertyBlock = new MaterialPropertyBlock();
            UpdateMaterialProperties(unitActorMaterialPropertyBlock);
        }
        #endregion

        #region ISortedSprite
        /// <summary>
        /// The sorter works on the sprite child. It counts the actor as visible only while the
        /// renderer is enabled and active, so an actor that is still loading, with its renderer
        /// disabled, reports itself as hidden.
        /// </summary>
        Transform ISortedSprite.Transform => cachedSpriteTransform;
        bool ISortedSprite.Visible => spriteRenderer != null && spriteRenderer.enabled && spriteRenderer.gameObject.activeInHierarchy;

        /// <summary>
        /// Lets the sorter overwrite the renderer's sorting order directly.
        /// </summary>
        int ISortedSprite.SortingOrder { set => spriteRenderer.sortingOrder = value; }
        #endregion
    }
}
