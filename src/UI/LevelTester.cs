using System.Collections; // for Coroutines
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using TMPro;
using SuperTiled2Unity;
using UnityEngine.Rendering.PostProcessing;

namespace Peltetix.SRRW.UI {
	/// <summary>
	/// Controller for developer tool that can quickly play any combat or map level in the game.
	/// </summary>
	public class LevelTester : GameMonoBehaviour {
		#region Inspector Variables
		[Header("Combat Levels")]
		// Where we will instantiate the level to test
		[SerializeField] private GameObject levelContainer = null;
		[SerializeField] private PostProcessLayer combatPostProcessLayer = null;
		[Header("Maps")]
		// Where we will instantiate the map to test
		[SerializeField] private GameObject mapContainer = null;
		// Where we will instantiate the map asset to test
		[SerializeField] private GameObject mapAssetContainer = null;
		/// Controller for scaling the map to world-space
		[SerializeField]
		private GraphicsScaler mapScaler = null;
		// Default lighting setup
		[SerializeField] private GameObject defaultMapLighting = null;
		// The daytime post process settings
		[SerializeField] private PostProcessVolume daytimeVolume = null;
		// The nighttime post process settings
		[SerializeField] private PostProcessVolume nighttimeVolume = null;
		// Post-process layer for map lighting
		[SerializeField] private PostProcessLayer mapPostProcessLayer = null;
		// Default daytime or nighttime
		// Here to test the camera speed of changing time
		// For actual gameplay, use MapLighting
		private bool isDaytimeMap = true;
		[Header("Units")]
		// Animation IDs for party units
		[SerializeField] private string[] unitAddresses = new string[0];
		// Where we will instantiate the unit actors
		[SerializeField] private GameObject unitsContainer = null;
		// Where to display unit actors for normal (non-action) animations
		[SerializeField] private GameObject[] normalPositions = null;
		// Unit actor prefab
		[SerializeField] private GameObject unitActorPrefab = null;
		// Controller responsible for sorting unit actors
		[SerializeField] private SpriteSorter unitActorSorter = null;
		
		[Header("Cameras")]
		// Camera for combat levels
		[SerializeField] private GameObject combatCameraRoot = null;
		// Camera for maps
		[SerializeField] private GameObject mapCameraRoot = null;
		[SerializeField] private Transform mapCamera = null;
		// Focal point for cameras
		[SerializeField] private Transform cameraFocalPoint = null;
		
		// Controller for free-look camera
		[SerializeField]
		private float freeLookSmoothTime = 0.1f;
		
		[Header("UI")]
		// Connects the level tester to the game's input system
		[SerializeField] private LevelTesterInputListener inputListener = null;
		// All level choices for the combat level tester
		[SerializeField] private LevelTesterLevelSelector combatLevelSelector = null;
		// All level choices for the map level tester
		[SerializeField] private LevelTesterLevelSelector mapSelector = null;
		[SerializeField] private TextMeshProUGUI currentLevelName = null;
		// Root of UI
		[SerializeField] private GameObject uiRoot = null;
		// Selects level selector mode
		[SerializeField] private NavigableButton levelSelectorModeButton = null;
		// Selects map selector mode
		[SerializeField] private NavigableButton mapSelectorModeButton = null;
		// Returns to the title 
		[SerializeField] private NavigableButton backButton = null;
		[SerializeField] private NavigableButton toggleCampingButton = null;
		// Hides or shows UI
		[SerializeField] private NavigableButton toggleUIButton = null;
		[SerializeField] private NavigableButton toggleUnitsButton = null;
		[Header("Post Process Tester")]
		// UI for post processing
		[SerializeField] private LevelTesterPostProcessController postProcessTester = null;
		
		private LevelComposition currentCombatLevel = null;
		private MapComposition currentMapComposition = null;
		private MapLighting currentMapLighting = null;
		/// <summary>
		/// Velocity state for the free-look SmoothDamp; it persists across calls.
		/// </summary>
		private Vector3 currentVelocity;
		private bool areUnitsConfigured = false;
		#endregion
		#region Properties

		/// <summary>
		/// Null until ChangeLevel receives a non-empty ID.
		/// </summary>
		public string CurrentLevelID { get; private set; } = null;
		public LevelType CurrentLevelType { get; private set; } = LevelType.Combat;
		public LevelTesterLevelSelector CurrentLevelSelector {
			get {
				// Falls back to the map selector whenever the combat selector is hidden, even if
				// the map selector is hidden too.
				if (combatLevelSelector.IsVisible) {
					return combatLevelSelector;
				} 
				return mapSelector;
			}
		}
		#endregion
		#region Methods
		/// <summary>
		/// Called before start.
		/// </summary>
		private void Awake() {
			
			// Setup buttons in each level selector
			combatLevelSelector.SetController(this);
			// Either call initializes the selector on first use, so the order of these calls does
			// not matter.
			combatLevelSelector.SetInputListener(inputListener);
			mapSelector.SetController(this);
			mapSelector.SetInputListener(inputListener);
			
			// Setup Navigable Buttons
			backButton.FillToSelectTime = 0.5f;
			backButton.ConfigureInputIcon(inputListener, "UIBack");
			toggleCampingButton.ConfigureInputIcon(inputListener, LevelTesterInputListener.TOGGLE_CAMPING_ACTION);
			toggleUIButton.ConfigureInputIcon(inputListener, LevelTesterInputListener.TOGGLE_UI_ACTION);
			toggleUnitsButton.ConfigureInputIcon(inputListener, LevelTesterInputListener.TOGGLE_UNITS_ACTION);
			levelSelectorModeButton.ConfigureInputIcon(inputListener, "UICyclePrevious");
			mapSelectorModeButton.ConfigureInputIcon(inputListener, "UICycleNext");
			backButton.OnSelected += BackButton_OnSelected;
			toggleCampingButton.OnSelected += ToggleCampingButton_OnSelected;
			toggleUIButton.OnSelected += ToggleUIButton_OnSelected;
			toggleUnitsButton.OnSelected += ToggleUnitsButton_OnSelected;
			levelSelectorModeButton.OnSelected += LevelSelectorModeButton_OnSelected;
			mapSelectorModeButton.OnSelected += MapSelectorModeButton_OnSelected;
			
			// Setup Inputs
			inputListener.OnBack += InputListener_OnBack;
			inputListener.OnBackButtonUp += InputListener_OnBackButtonUp;
			inputListener.OnConfirm += InputListener_OnConfirm;
			inputListener.OnCycleNext += InputListener_OnCycleNext;
			inputListener.OnCyclePrevious += InputListener_OnCyclePrevious;
			inputListener.OnAltCycleNext += InputListener_OnAltCycleNext;
			inputListener.OnAltCyclePrevious += InputListener_OnAltCyclePrevious;
			inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
			inputListener.OnAltDirectionalInput += InputListener_OnAltDirectionalInput;
			inputListener.OnToggleCamping += InputListener_OnToggleCamping;
			inputListener.OnToggleUI += InputListener_OnTogglUI;
			inputListener.OnToggleUnits += InputListener_OnToggleUnits;
			
			// Setup map helper classes
			MapAnimation.mapScaler = mapScaler;
			// These are static fields shared by every instance of these map classes. They are set
			// here, before any map can load, so loaded maps use this tester's scaler and camera.
			MapAnimationSequenceController.mapScaler = mapScaler;
			MapPointLightController.cameraTransform = mapCamera.transform;
			MapActor.mapScaler = mapScaler;
			MapActor.cameraTransform = mapCamera.transform;
			SuperObject.cameraTransform = mapCamera.transform;
			MapHeightController.cameraTransform = mapCamera.transform;
			MapWorldUIRotator.cameraTransform = mapCamera.transform;
			MapParallaxController.cameraFocalPoint = cameraFocalPoint;
			
			// Update post processing
			TogglePostProcessing();
		}
		
		/// <summary>
		/// Called after movement is complete each frame.
		/// </summary>
		private void LateUpdate() {
			
			// Tether map camera to focal point
			Vector3 position = cameraFocalPoint.position;
			// Raises or lowers the camera by its local depth times the tangent of its pitch, so
			// the tilted view centres on the focal point. For example, a depth of -10 and a pitch
			// of 30° give -10 × 0.577 ≈ -5.77 along down, which puts the camera about 5.77 units
			// above the focal point.
			position += mapCamera.localPosition.z * Mathf.Tan(mapCamera.localEulerAngles.x * Mathf.Deg2Rad) * Vector3.down;
			// Keeps the camera's own depth; only x and y follow the focal point.
			position.z = mapCamera.position.z;
			mapCamera.position = position;
		}
		
		/// <summary>
		/// Changes the test level.
		/// </summary>
		/// <param name="id">ID of level or map to load</param>
		/// <param name="type">To load the level as a combat or map</param>
		public void ChangeLevel(string id, LevelType type) {
			
			// Null or empty IDs are ignored and leave the current level as it is.
			if (string.IsNullOrEmpty(id)) {
				return;
			}
			
			// Stored before loading so the asynchronous failure messages can name the requested
			// ID.
			CurrentLevelID = id;
			CurrentLevelType = type;
			
			// Maybe clean up current combat level
			if (currentCombatLevel != null) {
				Destroy(currentCombatLevel.gameObject);
			}
			
			// Maybe clean up current map
			if (currentMapComposition != null) {
				Destroy(currentMapComposition.gameObject);
                // No field holds the light configurations added by LoadMapLighting, so clearing
                // this container's children is what removes them. This only runs when a map
                // composition exists.
                Tools.DestroyChildren(mapAssetContainer);
			}
			
			// Maybe clean up current lighting
			if (currentMapLighting != null) {
				Destroy(currentMapLighting.gameObject);
			}
			
			// Both containers stay hidden until a load succeeds; each loader re-enables only its
			// own container.
			levelContainer.SetActive(false);
			mapContainer.SetActive(false);
			combatCameraRoot.SetActive(type == LevelType.Combat);
			mapCameraRoot.SetActive(type == LevelType.Map);
			// Reset so combat levels start at the origin; map loading moves the focal point
			// afterwards.
			cameraFocalPoint.position = Vector3.zero;
			// Cleared here and reconfigured by each loader only after a successful load.
			postProcessTester.Cleanup();
			
			if (type == LevelType.Combat) {
				// Load level
				LevelAssetLoader.Load(gameObject, id, OnCombatLevelAssetLoaded);
			}
			else {
				// Load map
				StartCoroutine(LoadSceneMap(id));
			}
			
			// Shown at once; a failed load later replaces it with an error message.
			currentLevelName.text = CurrentLevelID;
		}
		
		/// <summary>
		/// Returns to the title scene.
		/// </summary>
		public void ReturnToTitle() {
        	GameController.TransitionToTitleScene(true, false);
        }
		
		/// <summary>
		/// Toggles whether post-processing is enabled.
		/// </summary>
		public void TogglePostProcessing() {
			
			// Either layer may be unassigned; both follow the same profile setting.
			if (mapPostProcessLayer != null) {
				mapPostProcessLayer.enabled = PlayerProfile.GetTogglePostProcessing();
			}
			
			if (combatPostProcessLayer != null) {
				combatPostProcessLayer.enabled = PlayerProfile.GetTogglePostProcessing();
			}
		}
		#endregion
		#region Loading
		/// <summary>
		/// Called when a combat displayScene is loaded by the addressables system.
		/// </summary>
		/// <param name="levelAsset">Asset.</param>
		private void OnCombatLevelAssetLoaded(LevelAsset levelAsset) {
			// The previous level was already destroyed, so on failure only the error text is
			// shown.
			if (levelAsset == null || levelAsset.levelComposition == null) {
				levelContainer.SetActive(false);
				if (levelAsset == null) {
					currentLevelName.text = string.Format("Cannot load {0}", CurrentLevelID);
				}
				else if (levelAsset.levelComposition == null) {
					currentLevelName.text = string.Format("{0} has no level composition", CurrentLevelID);
				}
				return;
			}
			
			levelContainer.SetActive(true);
			currentCombatLevel = Instantiate(levelAsset.levelComposition, levelContainer.transform);
			UpdatePostProcessTester();
		}
		
		/// <summary>
		/// Instantiates a map displayScene, invokes its load mechanism, and waits.
		/// </summary>
		/// <returns>The scene map.</returns>
		/// <param name="name">Name.</param>
		private IEnumerator LoadSceneMap(string name) {
			var it = MapAssetLoader.Load(gameObject, name);
			// The loader's enumerator runs to completion and its last Current is the loaded asset.
			// The as cast gives null for anything else.
			yield return it;
			
			MapAsset mapAsset = it.Current as MapAsset;
			if (mapAsset != null && mapAsset.mapComposition != null) {
				currentMapComposition = mapContainer.AddChild<MapComposition>(mapAsset.mapComposition.gameObject, mapAsset.name, false);
				currentMapComposition.transform.localScale = new Vector3(100f, 100f, 100f);
				// The composition's own load must finish before lighting, background and camera
				// placement read from it.
				yield return currentMapComposition.Load();
				LoadMapLighting(mapAsset);
				// Skipped when WorldController is null.
				WorldController?.SetMapBackgroundAsset(currentMapComposition.backgroundLevelAsset);
				
				// Put the camera at the map or at a spawn point
				if (currentMapComposition.areas.Count > 0) {
					// Areas with a spawn point are preferred. The pick is random, so reloading the
					// same map can start at a different place. With no areas at all the focal
					// point stays at the origin.
					var mapAreasWithSpawnPoints = currentMapComposition.areas.FindAll(a => a.spawnPoint != null);
					
					// Pan to spawn point
					if (mapAreasWithSpawnPoints.Count > 0) {
						var popularArea = mapAreasWithSpawnPoints.RandomElement();
						cameraFocalPoint.position = popularArea.GetSpawnPosition();
					}
					
					// Pan to map
					else {
						var popularArea = currentMapComposition.areas.RandomElement();
						// Unlike the spawn position, the area's average point is multiplied by
						// WorldScale.
						cameraFocalPoint.position = popularArea.GetAveragePoint() * mapScaler.WorldScale;
					}
				}
				
				// Shown only after loading and camera placement have finished.
				mapContainer.SetActive(true);
				UpdatePostProcessTester();
			}
			else if (mapAsset == null) {
				currentLevelName.text = string.Format("Cannot load {0}", CurrentLevelID);
			}
			else if (mapAsset.mapComposition == null) {
				currentLevelName.text = string.Format("{0} has no map composition", CurrentLevelID);
			}
		}
		
		/// <summary>
		/// Setup lighting situation for the current map.
		/// </summary>
		/// <param name="mapAsset">Map asset to load the lighting from</param>
		private void LoadMapLighting(MapAsset mapAsset) {
			
			// MapLighting prefab
			if (mapAsset.mapLighting != null) {
				// Priority is the asset's MapLighting prefab, then a bare light configuration,
				// then the default lighting.
				currentMapLighting = mapAssetContainer.AddChild<MapLighting>(mapAsset.mapLighting.gameObject, null, true);
			}
			
			// Light configuration
			else if (mapAsset.lightConfiguration != null) {
				mapAssetContainer.AddChild(mapAsset.lightConfiguration, null, true);
				// A bare light configuration has no MapLighting, so the camping toggle leaves day
				// and night alone on these maps.
				currentMapLighting = null;
			}
			
			// Default lighting
			else {
				currentMapLighting = mapAssetContainer.AddChild<MapLighting>(defaultMapLighting.gameObject, null, true);
			}
			
			if (currentMapLighting != null) {
				// Only MapLighting instances receive the day and night volumes.
				currentMapLighting.Configure(daytimeVolume, nighttimeVolume, () => Vector3.zero);
			}
		}
		#endregion
		#region UI Listeners
		/// <summary>
		/// Called when button is selected
		/// </summary>
		private void BackButton_OnSelected(NavigableButton button, bool isSelected) {
			
			if (isSelected) {
				// Deselection events are ignored; only a selection returns to the title.
				ReturnToTitle();
			}
		}
		
		/// <summary>
		/// Called when button is selected
		/// </summary>
		private void ToggleUnitsButton_OnSelected(NavigableButton button, bool isSelected) {
			
			if (isSelected) {
				// Deselected before acting so the button works as a one-shot press and can be used
				// again.
				button.Select(false);
				InputListener_OnToggleUnits();
			}
		}
		
		/// <summary>
		/// Called when button is selected
		/// </summary>
		private void ToggleUIButton_OnSelected(NavigableButton button, bool isSelected) {
			
			if (isSelected) {
				button.Select(false);
				InputListener_OnTogglUI();
			}
		}
		
		/// <summary>
		/// Called when button is selected
		/// </summary>
		private void ToggleCampingButton_OnSelected(NavigableButton button, bool isSelected) {
			
			if (isSelected) {
				button.Select(false);
				InputListener_OnToggleCamping();
			}
		}
		
		/// <summary>
		/// Called when button is selected
		/// </summary>
		private void MapSelectorModeButton_OnSelected(NavigableButton button, bool isSelected) {
			
			if (isSelected) {
				combatLevelSelector.SetVisible(false);
				mapSelector.SetVisible(true);
				mapSelector.ButtonGroup.NavigateToDefaultButton();
			}
		}
		
		/// <summary>
		/// Called when button is selected
		/// </summary>
		private void LevelSelectorModeButton_OnSelected(NavigableButton button, bool isSelected) {
			
			if (isSelected) {
				combatLevelSelector.SetVisible(true);
				mapSelector.SetVisible(false);
				combatLevelSelector.ButtonGroup.NavigateToDefaultButton();
			}
		}
		
		/// <summary>
		/// Updates the state of the post process controller
		/// </summary>
		private void UpdatePostProcessTester() {
			postProcessTester.ConfigureForCurrentLevel();
		}
		
		/// <summary>
		/// Instantiates units.
		/// </summary>
		private void ConfigureUnits() {
			// Units are built once; later toggles only show or hide the container.
			if (areUnitsConfigured) {
				return;
			}
			
			for (int i = 0, n = unitAddresses.Length; i < n; i++) {
				UnitClassData data = new UnitClassData() {
					sprite = unitAddresses[i]
				};
				// Addresses beyond the number of normal positions are skipped. For example, six
				// addresses and four positions give four actors.
				if (i < normalPositions.Length) {
					(normalPositions[i].AddChild<UnitActor>(unitActorPrefab, data.sprite, false)).Configure(data, unitActorSorter);
				}
			}
			
			areUnitsConfigured = true;
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnToggleUnits() {
			unitsContainer.SetActive(!unitsContainer.activeSelf);
			
			if (!areUnitsConfigured) {
				ConfigureUnits();
			}
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnTogglUI() {
			uiRoot.SetActive(!uiRoot.activeSelf);
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnToggleCamping() {
			// In combat this switches camping mode. On maps it flips day and night, but only when
			// the map has a MapLighting.
			if (CurrentLevelType == LevelType.Combat) {
				if (currentCombatLevel != null) {
					if (currentCombatLevel.CurrentSceneMode != LevelComposition.SceneMode.Camping) {
						currentCombatLevel.SetupForCamping();
					}
					else {
						currentCombatLevel.SetupForDefault(false);
					}
				}
			}
			else if (currentMapComposition != null && currentMapLighting != null) {
				if (isDaytimeMap) {
					currentMapLighting.SetToNighttime();
				}
				else {
					currentMapLighting.SetToDaytime();
				}
				isDaytimeMap = !isDaytimeMap;
			}
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnAltDirectionalInput(Vector2 direction) {
			if (CurrentLevelType == LevelType.Map) {
				Vector3 target = cameraFocalPoint.position;
				if (direction != Vector2.zero) {
					// The 2D input becomes a 3D vector with z = 0, and each call moves the target
					// at most one unit. For example, (1, 1) has length 1.414 and is scaled to
					// about (0.707, 0.707), so diagonals are not faster.
					Vector3 displacement = Vector3.ClampMagnitude(direction, 1f);
					target += displacement;
					target = ClampPositionToMapBounds(target);
				}
				// Runs even with no input so the camera eases to a stop. currentVelocity carries
				// over between calls and must keep its value.
				cameraFocalPoint.position = Vector3.SmoothDamp(cameraFocalPoint.position, target, ref currentVelocity, freeLookSmoothTime);
			}
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnDirectionalInput(Vector2 direction) {
			CurrentLevelSelector?.ButtonGroup.NavigateTowards(direction);
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnCyclePrevious() {
			levelSelectorModeButton.Select(true);
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnCycleNext() {
			mapSelectorModeButton.Select(true);
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnAltCyclePrevious() {
			// Jumps five buttons at a time through the list.
			CurrentLevelSelector?.ButtonGroup.JumpNavigate(-5);
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnAltCycleNext() {
			CurrentLevelSelector?.ButtonGroup.JumpNavigate(5);
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnConfirm() {
			CurrentLevelSelector?.ButtonGroup.SelectHighlightedButton();
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnBack() {
			// With the UI hidden, Back first shows it instead of starting the hold-to-exit fill.
			if (!uiRoot.activeSelf) {
				InputListener_OnTogglUI();
			}
			else {
				// Holding Back fills the button until it selects and returns to the title;
				// releasing early stops the fill.
				backButton.StartFillToSelect();
			}
		}
		
		/// <summary>
		/// Called when action occurs on an attached input listener.
		/// </summary>
		private void InputListener_OnBackButtonUp() {
			backButton.StopFillToSelect();
		}

		/// <summary>
		/// Clamps a target position within the map's size.
		/// </summary>
		/// <returns>The clamped position.</returns>
		/// <param name="target">Target.</param>
		private Vector3 ClampPositionToMapBounds(Vector3 target) {
			if (currentMapComposition != null) {
				float scale = mapScaler.WorldScale;
				// Extents are in map units and are scaled to world units before clamping; z is
				// forced to 0. For example, an xMax of 20 with a WorldScale of 0.5 caps x at 10.
				target = new Vector3(
					target.x.Clamp(currentMapComposition.extents.xMin * scale,
						currentMapComposition.extents.xMax * scale),
					target.y.Clamp(currentMapComposition.extents.yMin * scale,
						currentMapComposition.extents.yMax * scale),
					0
				);
			}

			return target;
		}
		#endregion
		public enum LevelType {
			Combat,
			Map
		}
	}
}
