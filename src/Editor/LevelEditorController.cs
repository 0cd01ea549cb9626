/*
 * Publishes itself through Instance and holds the level editor's scene state: it keeps the opened
 * level parented under a container scaled to world size, places unit actors in twelve slots, and
 * switches the whole view between a normal and an interstitial layout. Open must run before
 * InterstitialMode is changed, since the setter reads LoadedLevel.levelComposition. While playing
 * in the editor scene, Update keeps the level visible and attached to the container, and it draws
 * a guide rectangle every frame. Each unit placed through SetUnit gets one actor under the normal
 * positions and one under the interstitial positions, and the mode setter decides which set is
 * visible.
 */
using System.Collections.Generic;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Position = Peltetix.SRRW.Engine.Combat.Position;

namespace Peltetix.SRRW.Editor
{
    /// <summary>
    /// Update also runs outside play mode, but the level re-attachment still waits for IsEditing,
    /// which needs the editor scene active and the application playing, so in edit mode Update only
    /// draws the guide rectangle.
    /// </summary>
    [ExecuteInEditMode]
    public class LevelEditorController : MonoBehaviour, ILevelEditorController
    {
        /// <summary>
        /// IsEditing compares the active scene's asset path with this exact string, so moving or
        /// renaming the scene file makes IsEditing return false.
        /// </summary>
        public const string EDITOR_SCENE = "Assets/_StarRenegadesRebelWars/Scenes/Editor/LevelEditor.unity";
        
        #region singleton
        
        public static LevelEditorController Instance { get; private set; }
        /// <summary>
        /// Replaced as a whole by Open and Close; HasLoadedLevel checks both its levelAsset and
        /// levelComposition before Update touches the composition.
        /// </summary>
        public LoadedLevel LoadedLevel { get; private set; }
        
        // other components can "subscribe" to this variable to detect when the selection changes
        public bool SelectionChanged { get; set; }
        
        #endregion

        #region level graphics
        
        [SerializeField]
        private GameObject levelContainer = default;

        /// <summary>
        /// Shown only while InterstitialMode is true.
        /// </summary>
        [SerializeField] 
        private GameObject letterbox = default;

        /// <summary>
        /// These five cameras are switched together by the InterstitialMode setter, each getting
        /// SetupForInterstitial or BackToNormal in the same pass.
        /// </summary>
        [SerializeField]
        private WorldCameraController backgroundCamera = default;

        [SerializeField]
        private WorldCameraController middlegroundCamera = default;

        [SerializeField]
        private WorldCameraController foregroundCamera = default;

        [SerializeField]
        private WorldCameraController defaultCamera = default;

        [SerializeField]
        private WorldCameraController overlayCamera = default;
        
        #endregion

        #region unit graphics

        /// <summary>
        /// Backing field for InterstitialMode; it starts false, matching the normal layout, so
        /// setting false first does nothing.
        /// </summary>
        private bool interstitialMode = false;

        [SerializeField]
        private UnitAsset[] defaultPlaceholderUnits = default;
        
        public UnitAsset[] DefaultPlaceholderUnits { get { return defaultPlaceholderUnits; } }
        
        private bool renderUnits;

        [SerializeField]
        private GameObject worldContainer = default;

        [SerializeField]
        private GameObject normalUnitsContainer = default;

        /// <summary>
        /// Indexed by the int value of Position, like units; it needs an entry for every slot
        /// SetUnit is called with.
        /// </summary>
        [SerializeField]
        private GameObject[] normalPositions = default;

        [SerializeField]
        private GameObject interstitialUnitsContainer = default;
        
        /// <summary>
        /// Parallel to normalPositions: slot i here holds the interstitial copy of the actor placed
        /// at normalPositions[i].
        /// </summary>
        [SerializeField]
        private GameObject[] interstitialPositions = default;

        [SerializeField]
        private GameObject unitActorPrefab = default;

        [SerializeField]
        private SpriteSorter unitActorSorter = default;
        
        #endregion

        #region materials

        [SerializeField]
        private Material normalMaterial = default;
        public Material NormalMaterial { get { return normalMaterial; } }

        [SerializeField]
        private Material normalTransparentMaterial = default;
        public Material NormalTransparentMaterial { get { return normalTransparentMaterial; } }

        [SerializeField]
        private Material multiplyMaterial = default;
        public Material MultiplyMaterial { get { return multiplyMaterial; } }

        [SerializeField]
        private Material colorDodgeMaterial = default;
        public Material ColorDodgeMaterial { get { return colorDodgeMaterial; } }

        [SerializeField]
        private Material overlayMaterial = default;
        public Material OverlayMaterial { get { return overlayMaterial; } }

        [SerializeField]
        private Material pinLightMaterial = default;
        public Material PinLightMaterial { get { return pinLightMaterial; } }

        [SerializeField]
        private Material waterMaterial = default;
        public Material WaterMaterial { get { return waterMaterial; } }

        [SerializeField]
        private Material offsetAnimationMaterial = default;
        public Material OffsetAnimationMaterial { get { return offsetAnimationMaterial; } }

        #endregion

        public bool InterstitialMode
        {
            get { return this.interstitialMode; } 
 
            set 
            { 
                // Only a real change runs the switch, so setting the same value again doesn't redo
                // the camera and container setup.
                if (this.interstitialMode != value) 
                { 
                    this.interstitialMode = value;
                  
                    if (this.interstitialMode == true)
                    {
                        this.LoadedLevel.levelComposition.SetupForInterstitial();
                        
                        this.letterbox.SetActive(true);

                        this.backgroundCamera.SetupForInterstitial();
                        this.middlegroundCamera.SetupForInterstitial();
                        this.overlayCamera.SetupForInterstitial();
                        this.foregroundCamera.SetupForInterstitial();
                        this.defaultCamera.SetupForInterstitial();

                        // One units container is active at a time; both hold actors for the same
                        // slots, so toggling them swaps views without rebuilding any actor.
                        this.normalUnitsContainer.SetActive(false);
                        this.interstitialUnitsContainer.SetActive(true);
                    }
                    else
                    {
                        this.LoadedLevel.levelComposition.SetupForNormal();
 
                        this.letterbox.SetActive(false);

                        this.backgroundCamera.BackToNormal();
                        this.middlegroundCamera.BackToNormal();
                        this.overlayCamera.BackToNormal();
                        this.foregroundCamera.BackToNormal();
                        this.defaultCamera.BackToNormal();

                        this.normalUnitsContainer.SetActive(true);
                        this.interstitialUnitsContainer.SetActive(false);
                    }
                } 
            }
        }

        public bool RenderUnits
        {
            get => this.renderUnits;

            set
            {
                this.renderUnits = value;
                // Hides or shows the world container, which holds both unit containers, without
                // changing which one the mode has active.
                this.worldContainer.SetActive(this.renderUnits);
            }
        }

        private void Awake()
        {
            LevelEditorController.Instance = this;
            // Starts true so anything polling the flag refreshes once at startup.
            this.SelectionChanged = true;

            // use this to get a smaller level to start with, so it is world scale
            const float scale = 0.03f;
            // Level units map to world units at 0.03: the 640 by 360 guide rectangle drawn in
            // Update ends up 19.2 by 10.8 world units.
            this.levelContainer.transform.localScale = new Vector3(scale, scale, scale);
        }

        private void Update()
        {
            if (LevelEditorController.IsEditing())
            {
                if (this.HasLoadedLevel())
                {
                    // Reactivates the container if something disabled it while a level is loaded.
                    if (!this.levelContainer.activeSelf)
                    {
                        this.levelContainer.SetActive(true);
                    }

                    // make sure the level is re-parented after recompile (reloading a level after recompilation)
                    if (this.LoadedLevel.levelComposition.transform.parent != this.levelContainer.transform)
                    {
                        this.LoadedLevel.levelComposition.transform.SetParent(this.levelContainer.transform);
                        // Resetting the scale keeps the composition at the container's 0.03 scale
                        // instead of whatever scale it carried while detached.
                        this.LoadedLevel.levelComposition.transform.localScale = Vector3.one;
                    }
                }
            }
            
            // draw test borders
            Vector2 bottomLeft = new Vector2(320, -180);
            // Corners lie in the container's local space, plus or minus 320 by plus or minus 180;
            // DebugDrawLine converts them to world space, so the box follows the container's scale
            // and position.
            Vector2 topLeft = new Vector2(320, 180);
            Vector2 bottomRight = new Vector2(-320, -180);
            Vector2 topRight = new Vector2(-320, 180);
            this.DebugDrawLine(bottomLeft, topLeft);
            this.DebugDrawLine(topLeft, topRight);
            this.DebugDrawLine(topRight, bottomRight);
            this.DebugDrawLine(bottomRight, bottomLeft);
            
        }

        private void OnDestroy()
        {
        }

        private void OnSelectionChanged()
        {
            this.SelectionChanged = true;
        }
        
        private void DebugDrawLine(Vector2 start, Vector2 end)
        {
            // Debug.DrawLine with no duration lasts a single frame, which is why Update redraws
            // the rectangle every frame.
            Debug.DrawLine(
                this.levelContainer.transform.TransformPoint(start),
                this.levelContainer.transform.TransformPoint(end),
                Color.green
            );
        }

        public static bool IsEditing()
        {
            return SceneManager.GetActiveScene().path == LevelEditorController.EDITOR_SCENE && Application.isPlaying;
        }
        
        public bool HasLoadedLevel()
        {
            // True only when both parts are present; Update uses it to skip level work when
            // nothing is open.
            return this.LoadedLevel.levelAsset != null && this.LoadedLevel.levelComposition != null;
        }

        public UnitAsset GetUnit(Position position)
        {
            // Returns null for a slot that was never filled; the cast relies on Position values
            // lying in 0 to 11, the size of units.
            return this.units[(int)position];
        }

        public void SetUnit(Position position, UnitAsset unit)
        {
            int index = (int)position;
            // Old actors are destroyed only when the slot already held a unit; the previous asset
            // itself is simply overwritten in the list.
            if (this.units[index] != null)
            {
                Tools.DestroyChildren(this.normalPositions[index]);
                Tools.DestroyChildren(this.interstitialPositions[index]);
            }
            
            this.units[index] = unit;
            // The actor is built from unitActorPrefab and named after the asset; the same prefab
            // and sorter are used for the interstitial copy.
            UnitActor normalUnitActor = Tools.AddChild<UnitActor>(this.normalPositions[index], this.unitActorPrefab, unit.name);
            normalUnitActor.Configure(unit, this.unitActorSorter);
            
            UnitActor interstitialUnitActor = Tools.AddChild<UnitActor>(this.interstitialPositions[index], this.unitActorPrefab, unit.name);
            interstitialUnitActor.Configure(unit, this.unitActorSorter);
        }

        /// <summary>
        /// Twelve slots, all empty at start, indexed by Position; the count stays 12 because
        /// SetUnit assigns by index instead of adding.
        /// </summary>
        private List<UnitAsset> units = new List<UnitAsset>(new UnitAsset[12] {
            null, null, null, null, null, null, null, null, null, null, null, null
        });

        public void Open(LoadedLevel loadedLevel)
        {
            // Parenting under levelContainer with unit local scale makes the composition inherit
            // the 0.03 world scale set in Awake.
            loadedLevel.levelComposition.transform.SetParent(this.levelContainer.transform);
            loadedLevel.levelComposition.transform.localScale = Vector3.one;
            
            this.LoadedLevel = loadedLevel;
        }

        public void Close()
        {
            // Destroys every child of the container, which includes the opened composition, then
            // swaps in a fresh LoadedLevel.
            Tools.DestroyChildren(this.levelContainer);
            this.LoadedLevel = new LoadedLevel();
        }
    }
}
