/*
 * Drives the map editor scene: it loads a map asset, picks a starting spot for a single unit
 * actor, and moves that actor from mouse or controller input while the cameras follow it. LoadMap
 * stores the asset and starts ReloadMapCoroutine, which rebuilds the composition, lighting and
 * background level, then reloads the actor after a physics step. Mouse input is polled in Update
 * only under the keyboard and mouse scheme, while controller directions arrive as listener events
 * that are ignored under that scheme. FixedUpdate eases the terrain focal point toward the actor,
 * and LateUpdate places the terrain, UI and level cameras from that point, adding a parallax
 * offset for the level camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.UI;
using Rewired;
using SuperTiled2Unity;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace Peltetix.SRRW.Editor
{
    public class MapEditorController : MonoBehaviour
    {
        #region singleton

        public static MapEditorController Instance { get; private set; }
        
        public const string EDITOR_SCENE = "Assets/_StarRenegadesRebelWars/Scenes/Editor/MapEditor.unity";
        public const string MAP_FOLDER = "Assets/_StarRenegadesRebelWars/Addressables/Maps";
        
        private void Awake()
        {
            MapEditorController.Instance = this; // used by map components

            MapAnimation.mapScaler = this.mapScaler; // for spritesheet parsing
            MapAnimationSequenceController.mapScaler = this.mapScaler; // for spritesheet parsing
            MapPointLightController.cameraTransform = this.terrainCameraTransform.transform; // for sprite sorting
            SuperObject.cameraTransform = this.terrainCameraTransform.transform; // for UI sorting
            MapHeightController.cameraTransform = this.terrainCameraTransform.transform; // for UI sorting

            MapWorldUIRotator.cameraTransform = this.terrainCameraTransform.transform; // for UI rotations
            MapParallaxController.cameraFocalPoint = this.terrainCameraFocalPoint; // for parallax

            // The listener raises these three events; OnDestroy removes the same handlers, so
            // subscribe and unsubscribe must stay paired.
            this.mapInputListener.ControllerSupport = this.controllerSupport;
            this.mapInputListener.OnDirectionalInput += this.OnDirectionalInput;
            this.mapInputListener.OnAltDirectionalInput += this.OnAltDirectionalInput;
            this.mapInputListener.OnConfirm += this.OnConfirm;
        }
        
        private void OnDestroy()
        {
            // Clears the static reference only if it still points here, so destroying a stale
            // instance doesn't blank a newer one.
            if (MapEditorController.Instance == this)
            {
                MapEditorController.Instance = null;
            }

            this.mapInputListener.OnDirectionalInput -= this.OnDirectionalInput;
            this.mapInputListener.OnAltDirectionalInput -= this.OnAltDirectionalInput;
            this.mapInputListener.OnConfirm -= this.OnConfirm;
        }
        
        #endregion
        
        #region components
        
        [SerializeField]
        private Transform levelCameraTransform;

        [SerializeField]
        private Transform terrainCameraTransform;

        [SerializeField]
        private Transform uiWorldCamera;

        [SerializeField]
        private MapLighting defaultMapLighting;

        [SerializeField]
        private PostProcessVolume daytimeVolume;

        [SerializeField]
        private PostProcessVolume nighttimeVolume;

        [SerializeField]
        private GameObject levelAssetContainer;

        [SerializeField]
        private GameObject mapAssetContainer;

        /// <summary>
        /// Besides the static hand-off in Awake, LoadMap uses its WorldScale to turn an area's
        /// average point into a world position.
        /// </summary>
        [SerializeField]
        private GraphicsScaler mapScaler;

        [SerializeField]
        private MapInputListener mapInputListener;

        [SerializeField]
        private ControllerSupport controllerSupport;
        
        /// <summary>
        /// The one actor every input path moves; its Position also feeds the camera focal point and
        /// the lighting callback.
        /// </summary>
        [SerializeField]
        private MapEditorUnitActor unitActor;

        [SerializeField]
        private GameObject doorIndicator;

        [SerializeField]
        private Transform levelCameraFocalPoint;

        [SerializeField]
        private Transform terrainCameraFocalPoint;
        
        [SerializeField]
        [Header("Mouse Controls")]
        private Camera terrainCamera;

        /// <summary>
        /// Marker placed at the last mouse hit; hidden once the actor stops chasing the target.
        /// </summary>
        [SerializeField] 
        private MapMouseTarget mouseTargetIndicator;
        
        #endregion

        #region loaded map data
        
        public MapAsset CurrentMapAsset { get; private set; }
        private MapComposition currentMapComposition;
        public MapLighting DefaultMapLighting { get { return this.defaultMapLighting; } }
        /// <summary>
        /// Set only when a MapLighting prefab was instantiated; null when the asset uses a
        /// lightConfiguration instead.
        /// </summary>
        private MapLighting currentMapLighting;
        public MapLighting CustomMapLighting { get { return this.currentMapLighting; } }
        /// <summary>
        /// After a reload of a non-null asset, exactly one of this and currentMapLighting is set.
        /// </summary>
        private GameObject customLightConfiguration;
        public GameObject CustomLightConfiguration { get { return this.customLightConfiguration; } }

        public void LoadMap(MapAsset mapAsset)
        {
            this.CurrentMapAsset = mapAsset;
            // StartCoroutine runs ReloadMapCoroutine up to its first yield before returning, so
            // currentMapComposition is already assigned when the lines below read its areas.
            this.ReloadMap();

            // An empty areas list leaves the actor where it was.
            if (this.currentMapComposition.areas.Count > 0)
            {
                // first, search for a set spawn point
                List<MapArea> spawnableAreas = this.currentMapComposition.areas.FindAll((a) => a.spawnPoint != null);
                // Areas with a spawn point take priority: if one of three areas has one, that area
                // is always chosen; any area qualifies only when none has a spawn point.
                if (spawnableAreas.Count > 0)
                {
                    MapArea randomArea = spawnableAreas.RandomElement();
                    this.unitActor.Position = randomArea.GetSpawnPosition();
                    this.unitActor.SetHeightForArea(randomArea);
                }
                else
                {
                    // default to a random area
                    MapArea randomArea = this.currentMapComposition.areas.RandomElement();
                    // The average point is multiplied by WorldScale, unlike GetSpawnPosition
                    // above, which is used as is.
                    this.unitActor.Position = randomArea.GetAveragePoint() * this.mapScaler.WorldScale;
                    this.unitActor.SetHeightForArea(randomArea);
                }
            }
        }

        public void ReloadMap()
        {
            this.StartCoroutine(this.ReloadMapCoroutine());
        }

        public IEnumerator ReloadMapCoroutine()
        {
            // A null asset makes the reload do nothing, keeping the current scene contents.
            if (this.CurrentMapAsset != null)
            {
                // Hidden while the map is rebuilt; DelayedReloadUnitActor reloads it once the new
                // map is in place.
                this.unitActor.gameObject.SetActive(false);
            
                // load the map composition
                Tools.DestroyChildren(this.mapAssetContainer);
                this.currentMapComposition = Tools.AddChild<MapComposition>(this.mapAssetContainer, this.CurrentMapAsset.mapComposition.gameObject, this.CurrentMapAsset.name);
                this.currentMapComposition.transform.localScale = new Vector3(100, 100, 100);
                // Waits for the composition's own Load coroutine before lighting and background
                // are built.
                yield return this.currentMapComposition.Load();

                // load the customized lighting atmosphere
                this.currentMapLighting = null;
                this.customLightConfiguration = null;
                // Three outcomes: neither setting gives the default lighting prefab; mapLighting
                // wins whenever it is set, even alongside lightConfiguration; otherwise
                // lightConfiguration is instantiated as a plain object.
                if (this.CurrentMapAsset.mapLighting == null && this.CurrentMapAsset.lightConfiguration == null)
                {
                    // use default lighting
                    this.currentMapLighting = Tools.AddChild<MapLighting>(this.mapAssetContainer, this.defaultMapLighting.gameObject, keepPrefabName: true);
                }
                else
                {
                    if (this.CurrentMapAsset.mapLighting != null)
                    {
                        this.currentMapLighting = Tools.AddChild<MapLighting>(this.mapAssetContainer, this.CurrentMapAsset.mapLighting.gameObject, keepPrefabName: true);
                    }
                    else if (this.CurrentMapAsset.lightConfiguration != null)
                    {
                        this.customLightConfiguration = Instantiate(this.CurrentMapAsset.lightConfiguration.gameObject, this.mapAssetContainer.transform);
                    }
                }

                if (this.currentMapLighting != null)
                {
                    // The lambda reads unitActor.Position each time it is invoked, so the lighting
                    // sees the actor's current position, not the one at load time.
                    this.currentMapLighting.Configure(this.daytimeVolume, this.nighttimeVolume, () => this.unitActor.Position);
                }

                // load the background level, if specified
                Tools.DestroyChildren(this.levelAssetContainer);
                if (this.currentMapComposition.backgroundLevelAsset != null)
                {
                    Tools.AddChild<LevelComposition>(this.levelAssetContainer, this.currentMapComposition.backgroundLevelAsset.levelComposition.gameObject, this.currentMapComposition.backgroundLevelAsset.levelComposition.name);
                }

                // need to wait for positions to update before reloading unit actor (terrain side length computation)
                this.StartCoroutine(this.DelayedReloadUnitActor());
            }
        }
        #endregion
        
        /// <summary>
        /// Null hides the door indicator; a collider moves the indicator to that collider's world
        /// position and shows it.
        /// </summary>
        public void ToggleDoorCollider(MapDoorCollider doorCollider)
        {
            if (doorCollider != null)
            {
                this.doorIndicator.transform.position = doorCollider.transform.position;
                this.doorIndicator.SetActive(true);
            }
            else
            {
                this.doorIndicator.SetActive(false);
            }
        }

        #region camera smoothing variables

        [SerializeField]
        private float cameraFollowSmoothTime = 0.1f;

        /// <summary>
        /// Fraction of the terrain focal position added to the level camera's focal point: 0.1
        /// shifts the level camera one unit per ten units of terrain travel.
        /// </summary>
        [SerializeField]
        private float worldCameraParallaxFactor = 0.1f;
        
        #endregion
        
        #region mouse control

        /// <summary>
        /// Compared with a squared distance: 0.02 ends pursuit once the actor is within about 0.14
        /// units of the target.
        /// </summary>
        [SerializeField]
        private float mouseTargetBuffer = 0.02f;
        
        [SerializeField]
        private float mouseTargetRaycastDistance = 20f;

        /// <summary>
        /// Also compared with a squared speed: speeds at or below about 0.32 count as stopped.
        /// </summary>
        [SerializeField]
        private float mouseMovementTimeoutVelocity = 0.1f;
        
        /// <summary>
        /// Seconds the actor may stay stopped before the mouse target is dropped.
        /// </summary>
        [SerializeField]
        private float mouseMovementTimeoutDuration = 1.0f;
        
        private UnityEngine.Vector3 lastMouseTarget;
        private RaycastHit lastMouseRaycastHit;
        /// <summary>
        /// Zero means not stopped; otherwise it holds the Time.time at which the actor was first
        /// seen stopped. A new mouse hit resets it to zero.
        /// </summary>
        private float mouseTimeoutTimer;

        private void Update()
        {
            // The direction event handlers cover the other schemes, so each scheme has a single
            // input path.
            if (this.mapInputListener.CurrentInputScheme == UI.ControllerSupport.GameInputScheme.KeyboardMouse)
            {
                this.UpdateMouseControl();
            }
        }

        private void UpdateMouseControl()
        {
            // first, check for a door press
            if (Input.GetMouseButtonUp(0) && this.unitActor.CurrentDoorCollider != null)
            {
                Ray mouseClickRay = terrainCamera.ScreenPointToRay(Input.mousePosition);
                // Shifting 1 by the layer index builds a mask that lets only MapTerrain colliders
                // be hit.
                bool mouseClickRaycastHit = Physics.Raycast(mouseClickRay, out this.lastMouseRaycastHit, this.mouseTargetRaycastDistance, 1 << LayerMask.NameToLayer("MapTerrain"));
                if (mouseClickRaycastHit)
                {
                    MapDoorCollider doorCollider = this.lastMouseRaycastHit.transform.GetComponent<MapDoorCollider>();
                    // A click counts only on the door the actor is at; it then goes through
                    // OnConfirm and skips movement for this frame.
                    if (doorCollider != null && doorCollider == this.unitActor.CurrentDoorCollider)
                    {
                        this.OnConfirm();
                        return;
                    }
                }
            }
            
            // check that the mouse button is currently being pressed
            bool leftClick = Input.GetMouseButton(0);
            bool rightClick = Input.GetMouseButton(1);
            if (leftClick || rightClick)
            {
                // Clicks over UI don't retarget the actor.
                if (!this.mapInputListener.IsUIObjectHoveredByMouse())
                {
                    Ray mouseMovementRay = this.terrainCamera.ScreenPointToRay(Input.mousePosition);
                    // Movement targets come from the MapUIBehindUnits layer, not from the terrain
                    // layer used for doors.
                    bool mouseMovementRaycastHit = Physics.Raycast(mouseMovementRay, out this.lastMouseRaycastHit, this.mouseTargetRaycastDistance, 1 << LayerMask.NameToLayer("MapUIBehindUnits"));
                    if (mouseMovementRaycastHit)
                    {
                        this.lastMouseTarget = this.lastMouseRaycastHit.point;
                        this.mouseTimeoutTimer = 0;
                        
                        this.mouseTargetIndicator.SetVisible(true);
                        this.mouseTargetIndicator.SetPosition(this.lastMouseTarget, 0, false);
                    }
                }
            }

            // count as stationary if the player is stopping
            if (this.unitActor.CurrentVelocity.sqrMagnitude <= this.mouseMovementTimeoutVelocity)
            {
                // Records only the first frame of stopping; later slow frames keep the original
                // time.
                if (this.mouseTimeoutTimer == 0)
                {
                    this.mouseTimeoutTimer = Time.time;
                }
            }
            
            // update direction
            Vector3 direction = this.lastMouseTarget - this.unitActor.Position;
            // Pursuit continues while the target is farther than the buffer and the actor either
            // hasn't stopped or stopped less than the timeout ago. Example: stopping at Time.time
            // 5.0 with the 1.0 default drops the target at 6.0.
            if ((this.lastMouseTarget - this.unitActor.Position).sqrMagnitude > this.mouseTargetBuffer && (this.mouseTimeoutTimer == 0 || Time.time - this.mouseTimeoutTimer < this.mouseMovementTimeoutDuration))
            {
                // Capped at length 1 but not stretched: a gap of (0.3, 0.4) stays at length 0.5,
                // while (3, 4) becomes (0.6, 0.8).
                if (direction.sqrMagnitude > 1f)
                {
                    direction.Normalize();
                }

                // Left button moves and right button turns the free look; with both held, movement
                // wins.
                if (leftClick)
                {
                    this.unitActor.UpdateMovement(direction);
                    return;
                }

                if (rightClick)
                {
                    this.unitActor.UpdateFreeLook(direction);
                    return;
                }

                // With neither button held while still pursuing, nothing is sent and the reset
                // below is skipped.
                return;
            }

            // Target reached or timed out: movement and free look are zeroed and the marker
            // hidden.
            this.unitActor.UpdateMovement(Vector2.zero);
            this.unitActor.UpdateFreeLook(Vector2.zero);
            this.mouseTargetIndicator.SetVisible(false);
        }
        
        /// <summary>
        /// Ignored under keyboard and mouse so these events don't compete with UpdateMouseControl.
        /// </summary>
        private void OnDirectionalInput(Vector2 direction)
        {
            if (this.mapInputListener.CurrentInputScheme != UI.ControllerSupport.GameInputScheme.KeyboardMouse)
            {
                this.unitActor.UpdateMovement(direction);
            }
        }

        private void OnAltDirectionalInput(Vector2 direction)
        {
            if (this.mapInputListener.CurrentInputScheme != UI.ControllerSupport.GameInputScheme.KeyboardMouse)
            {
                this.unitActor.UpdateFreeLook(direction);
            }
        }

        private void OnConfirm()
        {
            if (this.unitActor.CurrentDoorCollider != null)
            {
                // build up the path the actor will move along to the end collider
                List<UnityEngine.Vector3> path = new List<Vector3>();
                // The path is copied as world positions at the moment of confirming.
                foreach (Transform point in this.unitActor.CurrentDoorCollider.doorPath.points)
                {
                    path.Add(point.position);
                }
                MapArea endArea = this.unitActor.CurrentDoorCollider.doorPath.endArea;

                // make sure we are actually moving towards the end collider
                if (this.unitActor.CurrentDoorCollider == this.unitActor.CurrentDoorCollider.doorPath.endCollider)
                {
                    // flip the path
                    path.Reverse();
                    endArea = this.unitActor.CurrentDoorCollider.doorPath.startArea;
                }
                
                this.StartCoroutine(this.unitActor.MoveAlongPath(path, endArea));
            }
        }
        #endregion

        #region virtual camera control

        /// <summary>
        /// Eases in physics steps; SmoothDamp reads and updates camCurrentVelocity on each call.
        /// </summary>
        private void FixedUpdate()
        {
            if (Application.isPlaying)
            {
                // update focal point
                Vector3 focalPoint = terrainCameraFocalPoint.position;
                Vector3 playerPosition = this.unitActor.Position;
                terrainCameraFocalPoint.position = Vector3.SmoothDamp(focalPoint, playerPosition, ref camCurrentVelocity, cameraFollowSmoothTime);
            }
        }

        /// <summary>
        /// SmoothDamp's running velocity; it must survive between FixedUpdate calls for the easing
        /// to stay smooth.
        /// </summary>
        private Vector3 camCurrentVelocity = Vector3.zero;
        /// <summary>
        /// The parallax offset currently added to levelCameraFocalPoint, kept so the next frame can
        /// remove it.
        /// </summary>
        private Vector3 worldPositionParallax = Vector3.zero;
        private Vector2 lastMovementDirection = Vector2.zero;

        private void LateUpdate()
        {
            if (Application.isPlaying)
            {
                // pitch the virtual camera to ensure the character is at the center of the screen
                Vector3 root = this.terrainCameraFocalPoint.position;
                // Offsets the camera by its local z times the tangent of its pitch along down.
                // Example: local z of -10 and a 30 degree pitch give -10 × 0.577 × down, about
                // 5.77 units up from the focal point.
                Vector3 cameraDistanceFromRoot = this.terrainCameraTransform.transform.localPosition.z * Mathf.Tan(this.terrainCameraTransform.transform.localEulerAngles.x * Mathf.Deg2Rad) * Vector3.down;
                Vector3 clampedCamMove = root + cameraDistanceFromRoot;
                // Keeps the camera's own depth; only x and y follow the focal point.
                clampedCamMove.z = this.terrainCameraTransform.position.z;

                // move the terrain camera
                this.terrainCameraTransform.position = clampedCamMove;
                this.uiWorldCamera.position = clampedCamMove;

                // update rotations
                this.uiWorldCamera.rotation = this.terrainCameraTransform.rotation;

                // apply the world parallax (subtract it first, so we don't double up)
                this.levelCameraFocalPoint.position -= this.worldPositionParallax;

                // set the new parallax, then add it
                this.worldPositionParallax = this.terrainCameraFocalPoint.position * this.worldCameraParallaxFactor;
                // Example: a terrain focal point at (20, 0, 0) with factor 0.1 gives (2, 0, 0); if
                // the previous offset was (1, 0, 0), the level focal point moves by a net (1, 0,
                // 0).
                this.levelCameraFocalPoint.position += this.worldPositionParallax;

                // move the level camera
                Vector3 positionLevel = this.levelCameraFocalPoint.position;
                // Like the terrain camera, the level camera keeps its own depth.
                positionLevel.z = this.levelCameraTransform.position.z;
                this.levelCameraTransform.position = positionLevel;
            }
        }

        
        #endregion

        /// <summary>
        /// Started by ReloadMapCoroutine after the rebuild, so the actor reloads one physics step
        /// after the new map is placed.
        /// </summary>
        private IEnumerator DelayedReloadUnitActor()
        {
            yield return new WaitForFixedUpdate();
            this.unitActor.Reload();
        }
    }
}
