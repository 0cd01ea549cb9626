/*
 * Hosts a loaded level in the 2D level editor scene and gives that editor a set of cameras, unit
 * layouts and shared materials. Open parents the level composition under a container, Update keeps
 * it there while editing, and Close destroys it. Units sit in a twelve-slot roster, and each unit
 * is mirrored as an actor in three layouts (normal, interstitial and camping), with exactly one
 * layout's container shown at a time. InterstitialMode and CampingMode together decide which
 * camera and which unit layout are active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.Editor
{
    [ExecuteInEditMode]
    public class LevelEditor2DXController : MonoBehaviour, ILevelEditorController
    {
        public const string EDITOR_SCENE = "Assets/_StarRenegadesRebelWars/Scenes/Editor/LevelEditor2DX.unity";

        public static LevelEditor2DXController Instance { get; private set; }
        public LoadedLevel LoadedLevel { get; private set; }
        /// <summary>
        /// Raised in Awake and in OnSelectionChanged; whoever reads it is expected to clear it
        /// after handling the change.
        /// </summary>
        public bool SelectionChanged { get; set; } = false;

        /// <summary>
        /// True only when both the level asset and its composition are set.
        /// </summary>
        public bool HasLoadedLevel()
        {
            return LoadedLevel.levelAsset != null && LoadedLevel.levelComposition != null;
        }

        [SerializeField] private GameObject levelContainer;

        [Header("Cameras")]
        public GameObject zoomedOutCamera;
        public GameObject mainCamera;
        public GameObject oversightCamera;
        public GameObject interstitialCamera;
        public GameObject enemyTurnCamera;
        public GameObject playerTurnCamera;
        public GameObject enemyZoomCamera;
        public GameObject playerZoomCamera;
        /// <summary>
        /// Activates only the camera equal to the argument; passing null or an object outside these
        /// eight turns every camera off.
        /// </summary>
        public void EnableOneCamera(GameObject cam)
        {
            zoomedOutCamera.SetActive(cam == zoomedOutCamera);
            mainCamera.SetActive(cam == mainCamera);
            oversightCamera.SetActive(cam == oversightCamera);
            interstitialCamera.SetActive(cam == interstitialCamera);
            enemyTurnCamera.SetActive(cam == enemyTurnCamera);
            playerTurnCamera.SetActive(cam == playerTurnCamera);
            enemyZoomCamera.SetActive(cam == enemyZoomCamera);
            playerZoomCamera.SetActive(cam == playerZoomCamera);
        }

        [Header("Objects to Disable")]
        public GameObject[] disableObjects;

        [Header("Units")]
        [SerializeField] private UnitAsset[] defaultPlaceholderUnits;
        public UnitAsset[] DefaultPlaceholderUnits { get { return defaultPlaceholderUnits; } }

        /// <summary>
        /// Pre-filled with twelve null slots so SetUnit can assign by index without adding; each
        /// Position cast to int must fall in 0 to 11.
        /// </summary>
        private List<UnitAsset> units = new List<UnitAsset>(new UnitAsset[12]);

        [SerializeField] private GameObject worldContainer;
        [SerializeField] private GameObject normalUnitsContainer;
        [SerializeField] private GameObject[] normalPositions;

        [SerializeField] private GameObject interstitialUnitsContainer;
        [SerializeField] private GameObject[] interstitialPositions;
        
        [SerializeField] private GameObject campingUnitsContainer;
        [SerializeField] private GameObject[] campingPositions;
        [SerializeField] private GameObject squadLeaderCampingPosition;
        [SerializeField] private UnitAsset squadLeaderUnitAsset;

        [SerializeField] private GameObject unitActorPrefab;
        [SerializeField] private SpriteSorter unitActorSorter;
        /// <summary>
        /// Stores the unit in its slot and spawns one configured actor for it in the normal and
        /// interstitial position objects, plus the camping position when one exists for that index.
        /// Children are cleared only when the slot already held a unit, so an empty slot keeps
        /// whatever its position objects already contain. The unit must not be null, because its
        /// name is read for the actor.
        /// </summary>
        public void SetUnit(Position position, UnitAsset unit)
        {
            int index = (int)position;
            if (units[index] != null)
            {
                normalPositions[index].DestroyChildren();
                interstitialPositions[index].DestroyChildren();
                // The camping positions can be fewer than the other layouts; indices past their
                // end simply get no camping actor.
                if (index < campingPositions.Length)
                {
                    campingPositions[index].DestroyChildren();
                }
            }
            units[index] = unit;
            var actor = normalPositions[index].AddChild<UnitActor>(unitActorPrefab, unit.name);
            actor.Configure(unit, unitActorSorter);
            var actor2 = interstitialPositions[index].AddChild<UnitActor>(unitActorPrefab, unit.name);
            actor2.Configure(unit, unitActorSorter);
            if (index < campingPositions.Length)
            {
                var actor3 = campingPositions[index].AddChild<UnitActor>(unitActorPrefab, unit.name);
                actor3.Configure(unit, unitActorSorter);
                actor3.GoToCampingIdleState(false);
            }
        }

        public UnitAsset GetUnit(Position position)
        {
            int index = (int)position;
            return units[index];
        }

        private bool interstitialMode = false;
        /// <summary>
        /// Switching to interstitial shows the enemy zoom camera, and switching back shows the main
        /// camera; either way the level composition is set up for the new mode. The unit layout is
        /// swapped here only when camping is off, because the camping layout takes priority. The
        /// closing CampingMode = false then applies the new mode's layout in every case. The field
        /// is assigned before this, so the CampingMode setter reads the new InterstitialMode value.
        /// </summary>
        public bool InterstitialMode
        {
            get
            {
                return interstitialMode;
            }
            set
            {
                if (interstitialMode != value)
                {
                    interstitialMode = value;
                    if (interstitialMode)
                    {
                        EnableOneCamera(enemyZoomCamera);
                        if (!CampingMode)
                        {
                            EnableOneSetOfUnits(interstitialUnitsContainer);
                        }
                        LoadedLevel.levelComposition.SetupForCombatInterstitial();
                        CampingMode = false;
                    }
                    else
                    {
                        EnableOneCamera(mainCamera);
                        if (!CampingMode)
                        {
                            EnableOneSetOfUnits(normalUnitsContainer);
                        }
                        LoadedLevel.levelComposition.SetupForDefault(false);
                        CampingMode = false;
                    }
                }
            }
        }

        private bool campingMode = false;
        /// <summary>
        /// Has no change check, so each assignment reapplies a unit layout. Setting false falls
        /// back to the interstitial or the normal layout, depending on the current
        /// InterstitialMode.
        /// </summary>
        public bool CampingMode
        {
            get
            {
                return campingMode;
            }
            set
            {
                campingMode = value;
                if (campingMode)
                {
                    EnableOneSetOfUnits(campingUnitsContainer);
                }
                else
                {
                    if (InterstitialMode)
                    {
                        EnableOneSetOfUnits(interstitialUnitsContainer);
                    }
                    else
                    {
                        EnableOneSetOfUnits(normalUnitsContainer);
                    }
                }
            }
        }

        /// <summary>
        /// Shows only the matching container; any other argument hides all three.
        /// </summary>
        public void EnableOneSetOfUnits(GameObject unitContainer)
        {
            normalUnitsContainer.SetActive(unitContainer == normalUnitsContainer);
            interstitialUnitsContainer.SetActive(unitContainer == interstitialUnitsContainer);
            campingUnitsContainer.SetActive(unitContainer == campingUnitsContainer);
        }

        private bool renderUnits = false;
        /// <summary>
        /// Shows or hides the whole world container, which is what hides or shows every unit layout
        /// at once.
        /// </summary>
        public bool RenderUnits
        {
            get
            {
                return renderUnits;
            }
            set
            {
                renderUnits = value;
                worldContainer.SetActive(renderUnits);
            }
        }

        [Header("Materials")]
        [SerializeField] private Material normalMaterial;
        public Material NormalMaterial { get { return normalMaterial; } }
        [SerializeField] private Material normalTransparentMaterial;
        public Material NormalTransparentMaterial { get { return normalTransparentMaterial; } }
        [SerializeField] private Material multiplyMaterial;
        public Material MultiplyMaterial { get { return multiplyMaterial; } }
        [SerializeField] private Material colorDodgeMaterial;
        public Material ColorDodgeMaterial { get { return colorDodgeMaterial; } }
        [SerializeField] private Material overlayMaterial;
        public Material OverlayMaterial { get { return overlayMaterial; } }
        [SerializeField] private Material pinLightMaterial;
        public Material PinLightMaterial { get { return pinLightMaterial; } }
        [SerializeField] private Material waterMaterial;
        public Material WaterMaterial { get { return waterMaterial; } }
        [SerializeField] private Material waterMaterialTransparent;
        public Material WaterMaterialTransparent { get { return waterMaterialTransparent; } }
        [SerializeField] private Material offsetAnimationMaterial;
        public Material OffsetAnimationMaterial { get { return offsetAnimationMaterial; } }
        [SerializeField] private Material offsetAnimationMaterialTransparent;
        public Material OffsetAnimationMaterialTransparent { get { return offsetAnimationMaterialTransparent; } }
        [SerializeField] private Material unlitMaterial;
        public Material UnlitMaterial { get { return unlitMaterial; } }
        [SerializeField] private Material unlitTransparentMaterial;
        public Material UnlitTransparentMaterial { get { return unlitTransparentMaterial; } }

        /// <summary>
        /// False in edit mode, so Update does nothing to the level until play mode runs in the
        /// editor scene.
        /// </summary>
        public static bool IsEditing()
        {
            return SceneManager.GetActiveScene().path == EDITOR_SCENE && Application.isPlaying;
        }

        /// <summary>
        /// Resetting the local scale to one after reparenting makes the composition render at its
        /// own size inside the container. Open does not activate the container itself; Update does
        /// that on the next frame. The composition must not be null.
        /// </summary>
        public void Open(LoadedLevel loadedLevel)
        {
            loadedLevel.levelComposition.transform.SetParent(levelContainer.transform);
            loadedLevel.levelComposition.transform.localScale = Vector3.one;
            LoadedLevel = loadedLevel;
        }

        /// <summary>
        /// Destroys everything under the container, then any LevelComposition that
        /// FindObjectsOfType still finds elsewhere in the loaded scenes, and finally resets
        /// LoadedLevel to its default.
        /// </summary>
        public void Close()
        {
            levelContainer.DestroyChildren();
            foreach (LevelComposition composition in FindObjectsOfType<LevelComposition>())
            {
                Tools.SafeDestroy(composition.gameObject);
            }
            LoadedLevel = default(LoadedLevel);
        }

        /// <summary>
        /// Because of ExecuteInEditMode this also runs in edit mode; the object is hidden from the
        /// hierarchy only in play mode.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            gameObject.hideFlags = Application.isPlaying ? HideFlags.HideInHierarchy : HideFlags.None;

            EnableOneCamera(mainCamera);

            RenderUnits = false;

            EnableOneSetOfUnits(normalUnitsContainer);

            foreach (GameObject disableObject in disableObjects)
            {
                disableObject.SetActive(false);
            }

            // Existing children are removed first, so repeated Awake calls do not stack copies of
            // the squad leader actor.
            squadLeaderCampingPosition.DestroyChildren();
            UnitActor actor = squadLeaderCampingPosition.AddChild<UnitActor>(unitActorPrefab, "J5T1N");
            actor.Configure(squadLeaderUnitAsset, unitActorSorter);
            actor.GoToCampingIdleState(false);

            SelectionChanged = true;
        }

        /// <summary>
        /// Every frame while editing with a level loaded, this reactivates the container if it was
        /// switched off. It also reparents the composition at unit scale if something has moved it
        /// out of the container.
        /// </summary>
        private void Update()
        {
            if (IsEditing() && HasLoadedLevel())
            {
                if (!levelContainer.activeSelf)
                {
                    levelContainer.SetActive(true);
                }
                if (LoadedLevel.levelComposition.transform.parent != levelContainer.transform)
                {
                    LoadedLevel.levelComposition.transform.SetParent(levelContainer.transform);
                    LoadedLevel.levelComposition.transform.localScale = Vector3.one;
                }
            }
        }

        private void OnDestroy()
        {
        }

        private void OnSelectionChanged()
        {
            SelectionChanged = true;
        }
    }
}
