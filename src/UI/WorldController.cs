/*
 * Presents the game world: one UnitActor per combat position, a loaded level composition, a group
 * of Cinemachine cameras and power-animation timelines. Game events subscribed in OnGameConnected
 * turn into ClearScene, SetUnit, RemoveUnit and RefreshLevel calls, and context changes are run as
 * WorldContextState transitions through GoToState. Actors live in one of three container lists
 * (normal, interstitial, camping). The interstitialOngoing flag picks whether normal or
 * interstitial containers are used by SetUnit, RemoveUnit and GetUnitActor, so it must match where
 * actors currently sit. Power timelines are wrapped in PowerAnimationData objects, which bind
 * themselves to the timeline tracks and drive shared time scale, overlay, camera focal point and
 * shake through this controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Cinemachine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using static Peltetix.SRRW.Engine.Map;
using MapArea = Peltetix.SRRW.Engine.Map.MapArea;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
	public partial class WorldController : GameMonoBehaviour, IWorldContextController
	{
		/// <summary>
		/// Power animations started by PlayPowerAnimation, newest first: index 0 is the current one
		/// that pause, resume, stop and clean-up act on.
		/// </summary>
		private List<PowerAnimationData> pendingPowerAnimations = new List<PowerAnimationData>();

		[SerializeField]
		private GameObject playableDirectorContainer = null;

		[SerializeField]
		private GameObject playableDirectorPrefab = null;

		[SerializeField]
		private GameObject worldRoot = null;

		[Header("Cameras")]

		[SerializeField]
		private CinemachineBrain cameraBrain = null;

		[SerializeField]
		private WorldCameraController2DX zoomedOutCamera = null;

		[SerializeField]
		private WorldCameraController2DX defaultCamera = null;

		[SerializeField]
		private WorldCameraController2DX enemyTurnCamera = null;

		[SerializeField]
		private WorldCameraController2DX playerTurnCamera = null;

		[SerializeField]
		private WorldCameraController2DX targetEnemyCamera = null;

		[SerializeField]
		private WorldCameraController2DX targetPlayerCamera = null;

		[SerializeField]
		private WorldCameraController2DX enemyInterstitialCamera = null;

		[SerializeField]
		private WorldCameraController2DX playerInterstitialCamera = null;

		[SerializeField]
		private float cameraFollowSmoothTime = 0.3f;

		[SerializeField]
		private Transform cameraFocalPoint = null;

		[SerializeField]
		private Camera unitActorUICamera = null;

		[SerializeField]
		private cakeslice.OutlineEffect outlineEffect = null;

		[SerializeField]
		private PostProcessLayer postProcessLayer = null;

		[Space(8)]

		[SerializeField]
		private PostProcessVolume transitionToInterstitialPPVolume = null;

		[SerializeField]
		private GameObject combatAnimationPPVolumeTemplate = null;

		[Header("Level")]

		[SerializeField]
		private GameObject levelContainer = null;

		[SerializeField]
		private LevelComposition levelComposition = null;

		[SerializeField]
		private LevelAsset squadSelectLevel = null;

		[Header("Units")]

		[SerializeField]
		private Transform unitsRoot = null;

		[SerializeField]
		private List<GameObject> unitPositions = null;

		[SerializeField]
		private List<GameObject> interstitialPositions = null;

		[SerializeField]
		private List<GameObject> campingPositions = null;

		[SerializeField]
		private GameObject squadLeaderPosition = null;

		[SerializeField]
		private GameObject unitActorPrefab = null;

		[SerializeField]
		private SpriteSorter unitActorSorter = null;

		/// <summary>
		/// Live actors keyed by unit ID. Actors removed through RemoveUnit move to deadUnitActors
		/// until ClearDeadUnits destroys them or OnUnitRevived moves them back.
		/// </summary>
		private Dictionary<string, UnitActor> unitActors = new Dictionary<string, UnitActor>();

		private Dictionary<string, UnitActor> deadUnitActors = new Dictionary<string, UnitActor>();

		/// <summary>
		/// Local positions of the interstitial containers captured in Awake.
		/// SetUnitsInNormalCombatPositions restores them after an interstitial may have moved the
		/// containers.
		/// </summary>
		private List<Vector3> initialInterstitialPositions = new List<Vector3>();

		public bool UseCameraSmoothing { get; set; } = true;

		public bool UseCameraRotationSmoothing { get; set; } = true;

		private Vector3 backCameraShakeVector;

		private Vector3 frontCameraShakeVector;

		private Vector3 cameraRotationVector;

		private Vector3 cameraCurrentVel;

		private Vector3 cameraRotationCurrentVel;

		/// <summary>
		/// Maps each Cinemachine virtual camera to its controller so GetActiveCamera can resolve
		/// the brain's active camera.
		/// </summary>
		private Dictionary<ICinemachineCamera, WorldCameraController2DX> worldCameras =
			new Dictionary<ICinemachineCamera, WorldCameraController2DX>();

		[Header("Targeting")]

		[SerializeField]
		private WorldPositionTargetingController targetingController = null;

		[Header("Sprite Effects")]

		[SerializeField]
		private GameObject effectSpritePrefab = null;

		[SerializeField]
		private ObjectPool frontEffectAnimationPool = null;

		[SerializeField]
		private ObjectPool backEffectAnimationPool = null;

		/// <summary>
		/// Idle playable directors ready for reuse. A director sits in this list or in
		/// playableDirectorsInUse, moved between them by ObtainPlayableDirector and
		/// ReleasePlayableDirector.
		/// </summary>
		private List<PlayableDirector> playableDirectorPool = new List<PlayableDirector>();

		private List<PlayableDirector> playableDirectorsInUse = new List<PlayableDirector>();

		[SerializeField]
		private SpriteSorter effectSpriteSorter = null;

		[Header("UI")]

		[SerializeField]
		private UICameraController uiCamera = null;

		[SerializeField]
		private Image overlay = null;

		[SerializeField]
		private SquadUnitSelectedArea squadSelectWorldController = null;

		[SerializeField]
		private WorldControllerInputListener inputListener = null;

		[SerializeField]
		private CombatComboPowerScreenEffects comboPowerScreenEffects = null;

		/// <summary>
		/// The three factors multiplied into Time.timeScale by RefreshMasterTimeScale.
		/// </summary>
		private float combatPowerTimeScale = 1f;

		private float fastForwardingTimeScale = 1f;

		private float uiTimeScale = 1f;

		/// <summary>
		/// Cleared during camera transitions and shakes so LateUpdate stops overwriting the camera
		/// offsets.
		/// </summary>
		private bool followCameraFocalPoint = true;

		private WorldContextState state;


		/// <summary>
		/// Set by AnchorUnitsToGround when the composition has a Ground transform. While set,
		/// Update moves unitsRoot along with the ground.
		/// </summary>
		private bool anchoredToGround = false;

		private Vector3 groundOrigin;

		/// <summary>
		/// True between SetUnitsInInterstitialCombatPositions and SetUnitsInNormalCombatPositions.
		/// It selects the interstitial containers for unit lookups and placement.
		/// </summary>
		private bool interstitialOngoing = false;


		private bool HasTimelineAnimation { get { return pendingPowerAnimations.Count > 0; } }

		/// <summary>
		/// Indexes the list directly, so callers need at least one pending animation; with an empty
		/// list it throws.
		/// </summary>
		private PowerAnimationData CurrentTimelineAnimation { get { return this.pendingPowerAnimations[0]; } }

		/// <summary>
		/// True while any director in use has an asset and its time is still below its duration.
		/// Unlike HasTimelineAnimation, this also covers auxiliary animations that are not in the
		/// pending list.
		/// </summary>
		public bool AnyPowerAnimationsPlaying()
		{
			return playableDirectorsInUse.Exists(p => p.playableAsset !=
				null && p.time < p.duration);
		}

		/// <summary>
		/// Freezes the current timeline and saves time scale, overlay and focal point. It then
		/// resets time scale and overlay so whatever runs during the pause sees neutral values.
		/// ResumeLastPowerAnimation restores the saved values.
		/// </summary>
		public void PauseCurrentPowerAnimation()
		{
			this.CurrentTimelineAnimation.Pause();
			this.CurrentTimelineAnimation.SaveWorldState();

			this.CurrentTimelineAnimation.ResetTimeScale();
			this.CurrentTimelineAnimation.ResetScreenOverlay();
		}

		public void ResumeLastPowerAnimation()
		{
			this.CurrentTimelineAnimation.LoadWorldState();
			this.CurrentTimelineAnimation.Resume();
		}

		/// <summary>
		/// Inserted at index 0, so a newly started power becomes current even if an earlier one is
		/// still pending.
		/// </summary>
		public PowerAnimationData PlayPowerAnimation(UnitActor unitActor, string powerID,
			UnitActor partnerActor, string partnerPowerID, float offset)
		{
			PowerAnimationData data = PowerAnimationData.Create(this,
				unitActor, powerID, partnerActor, partnerPowerID);

			pendingPowerAnimations.Insert(0, data);
			data.Play(offset);

			return data;
		}

		/// <summary>
		/// Auxiliary animations never enter the pending list. Their caller owns the clean-up, as
		/// PlayEffectTimeline does by polling IsPlaying.
		/// </summary>
		public PowerAnimationData PlayAuxiliaryAnimation(UnitActor unitActor, TimelineAsset timeline)
		{
			PowerAnimationData data = PowerAnimationData.Create(this, unitActor, timeline, true);
			data.Play(0f);

			return data;
		}

		/// <summary>
		/// Cleans up and pops only the newest entry; older pending animations stay in the list.
		/// </summary>
		public void CleanUpCurrentPowerAnimation()
		{
			if (this.HasTimelineAnimation)
			{
				this.pendingPowerAnimations[0].CleanUp();

				this.pendingPowerAnimations.RemoveAt(0);
			}
		}

		public void StopPowerAnimation()
		{
			if (this.HasTimelineAnimation)
			{
				this.CurrentTimelineAnimation.Stop();
			}
		}

		/// <summary>
		/// Reuses a pooled director, reactivating it, or instantiates a new one under the
		/// container. Either way it is tracked as in use.
		/// </summary>
		private PlayableDirector ObtainPlayableDirector()
		{
			PlayableDirector playableDirector;

			if (this.playableDirectorPool.Count > 0)
			{
				playableDirector = this.playableDirectorPool[0];
				this.playableDirectorPool.RemoveAt(0);
				playableDirector.gameObject.SetActive(true);
			}
			else
			{
				playableDirector = Tools.AddChild<PlayableDirector>(this.playableDirectorContainer, this.playableDirectorPrefab);
			}

			this.playableDirectorsInUse.Add(playableDirector);
			return playableDirector;
		}

		/// <summary>
		/// Deactivates the director and returns it to the pool. It does not unbind tracks;
		/// PowerAnimationData disconnects them before releasing.
		/// </summary>
		private void ReleasePlayableDirector(PlayableDirector playableDirector)
		{
			playableDirector.gameObject.SetActive(false);
			this.playableDirectorsInUse.Remove(playableDirector);

			this.playableDirectorPool.Add(playableDirector);
		}

		public float MasterTimeScale { get { return Time.timeScale; } }

		/// <summary>
		/// Each of the three time-scale setters stores its factor and recomputes Time.timeScale
		/// from all three.
		/// </summary>
		public float CombatPowerTimeScale
		{
			get { return this.combatPowerTimeScale; }
			set
			{
				this.combatPowerTimeScale = value;

				this.RefreshMasterTimeScale();
			}
		}

		public float FastForwardingTimeScale
		{
			get { return this.fastForwardingTimeScale; }
			set
			{
				this.fastForwardingTimeScale = value;

				this.RefreshMasterTimeScale();
			}
		}

		public float UIEffectTimeScale
		{
			get { return this.uiTimeScale; }
			set
			{
				this.uiTimeScale = value;

				this.RefreshMasterTimeScale();
			}
		}

		public WorldPositionTargetingController TargetingController { get { return targetingController; } }

		public Camera UnitActorUICamera { get { return unitActorUICamera; } }

		public cakeslice.OutlineEffect OutlineEffect { get { return outlineEffect; } }

		public SquadUnitSelectedArea SquadSelectWorldController { get { return squadSelectWorldController; } }

		public LevelComposition LevelComposition { get { return levelComposition; } }

		public SpriteSorter UnitActorSorter { get { return unitActorSorter; } }

		public bool IsLevelLoading { get; private set; }

		private int unitLoadingCount = 0;
		/// <summary>
		/// A counter rather than a flag: setting true increments and setting false decrements. With
		/// two actors configuring, the count is 2 and IsUnitLoading stays true until both
		/// completion callbacks have run.
		/// </summary>
		public bool IsUnitLoading
		{
			get { return unitLoadingCount > 0; }
			private set
			{
				if (value) unitLoadingCount++;
				else unitLoadingCount--;
			}
		}

		/// <summary>
		/// Set in OnDestroy. Checked so squad disconnection and DefaultState.DisconnectEvents skip
		/// work once the controller is gone.
		/// </summary>
		private bool destroyed = false;

		/// <summary>
		/// Order matters here. Interstitial positions are recorded before anything can move them.
		/// Cameras are registered before SetCameraStartingState, because EnableOneCamera iterates
		/// that registry. The scene starts in DisconnectedState with units hidden and the world
		/// shown.
		/// </summary>
		private void Awake()
		{
			for (int i = 0, count = interstitialPositions.Count; i < count; ++i)
			{
				initialInterstitialPositions.Add(interstitialPositions[i].transform.localPosition);
			}

			InitCameras();

			ClearScene();

			frontEffectAnimationPool.Clear<BasicSpriteAnimation>();
			backEffectAnimationPool.Clear<BasicSpriteAnimation>();

			targetingController?.Init();
			targetingController?.SetLineDrawingCamera(unitActorUICamera);

			TogglePostProcessing();

			StartCoroutine(GoToState(new DisconnectedState(this)));

			SetCameraStartingState();

			ToggleUnits(false);

			ToggleWorld(true);

			ConnectGameHandlers();
		}

		/// <summary>
		/// Subscribes to game events and then replays the game's current condition: an existing
		/// squad, an open merchant encounter and an active combat are each handled as if their
		/// event had just fired. The level is refreshed last.
		/// </summary>
		protected override void OnGameConnected(SRRWGame game)
		{
			game.OnCombatConnected += OnCombatConnected;
			game.OnCombatDisconnected += OnCombatDisconnected;
			game.OnPlayerSquadConnected += OnPlayerSquadConnected;
			game.OnPlayerSquadDisconnected += OnPlayerSquadDisconnected;
			game.EventDirector.OnEventTriggered += OnEventTriggered;
			game.OnMerchantEncounter += OnMerchantEncounter;
			game.OnLeaveMerchantEncounter += OnLeaveMerchantEncounter;
			game.OnUnitRevived += OnUnitRevived;

			if (game.IsPlayerSquadSet())
			{
				OnPlayerSquadConnected(game.PlayerSquad);
			}

			if (game.MerchantEncounter != null)
			{
				OnMerchantEncounter(game.MerchantEncounter);
			}

			if (game.ActiveCombat != null)
			{
				OnCombatConnected(game.ActiveCombat);
				GoToCombatState();
			}

			RefreshLevel();
		}

		/// <summary>
		/// Mirrors the subscriptions, and runs the squad-disconnect path for a squad that is still
		/// set.
		/// </summary>
		protected override void OnGameDisconnected(SRRWGame game)
		{
			game.OnCombatConnected -= OnCombatConnected;
			game.OnCombatDisconnected -= OnCombatDisconnected;
			game.OnPlayerSquadConnected -= OnPlayerSquadConnected;
			game.OnPlayerSquadDisconnected -= OnPlayerSquadDisconnected;
			game.EventDirector.OnEventTriggered -= OnEventTriggered;
			game.OnMerchantEncounter -= OnMerchantEncounter;
			game.OnLeaveMerchantEncounter -= OnLeaveMerchantEncounter;
			game.OnUnitRevived -= OnUnitRevived;

			if (game.IsPlayerSquadSet())
			{
				OnPlayerSquadDisconnected(game.PlayerSquad);
			}
		}

		/// <summary>
		/// Clears the scene so no actors from the previous context remain, then shows the unit root
		/// and spawns the enemy squad in enemy positions.
		/// </summary>
		private void OnCombatConnected(Combat combat)
		{
			ClearScene();

			ToggleUnits(true);

			ShowEnemySquad(combat.EnemyTeam.Squad);
		}

		private void OnCombatDisconnected(Combat combat)
		{
			ToggleUnits(false);
		}

		/// <summary>
		/// Enters the default state only outside combat; during combat, ExitCombat enters it later.
		/// </summary>
		private void OnPlayerSquadConnected(Squad squad)
		{
			if (Game.ActiveCombat == null)
			{
				StartCoroutine(EnterDefaultState());
			}

			squad.OnArriveIntoArea += OnPlayerSquadArriveIntoArea;
			squad.OnFastTravel += OnPlayerSquadFastTravel;
			squad.OnEnterAreaThroughDoor += OnPlayerSquadEnterAreaThroughDoor;
			squad.OnUnitRewarded += OnPlayerSquadUnitRewarded;
		}

		/// <summary>
		/// Falls back to DisconnectedState, except after destruction or while a combat state owns
		/// the scene.
		/// </summary>
		private void OnPlayerSquadDisconnected(Squad squad)
		{
			if (!destroyed && !(state is CombatContextState))
			{
				StartCoroutine(GoToState(new DisconnectedState(this)));
			}

			squad.OnArriveIntoArea -= OnPlayerSquadArriveIntoArea;
			squad.OnFastTravel -= OnPlayerSquadFastTravel;
			squad.OnEnterAreaThroughDoor -= OnPlayerSquadEnterAreaThroughDoor;
			squad.OnUnitRewarded -= OnPlayerSquadUnitRewarded;
		}

		private void OnPlayerSquadArriveIntoArea(Squad squad, Map.MapArea area)
		{
			RefreshLevel();
		}

		private void OnPlayerSquadFastTravel(Squad squad, Map.MapArea from, Map.MapArea to, MapDoor door, MapTask task)
		{
			RefreshLevel();
		}

		private void OnPlayerSquadEnterAreaThroughDoor(Squad squad, MapDoor door, Map.MapArea area, MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
		{
			RefreshLevel();
		}

		private void OnPlayerSquadUnitRewarded(Unit unit)
		{
			ResetUnits();
		}

		private void OnEventTriggered(EventStage eventStage)
		{
			RefreshLevel();
		}

		/// <summary>
		/// Spawns the merchant as a sprite-only actor in Y2. Such an actor has no unit ID, so the
		/// position-based RemoveUnit destroys it directly.
		/// </summary>
		private void OnMerchantEncounter(Merchant merchant)
		{
			RefreshLevel();
			
			SetUnit(merchant.MerchantData.sprite, Combat.Position.Y2);
		}

		private void OnLeaveMerchantEncounter(Merchant merchant)
		{
			RemoveUnit(Combat.Position.Y2, true);
		}
		
		/// <summary>
		/// Looks the actor up in both dictionaries, revives it, and moves it back to the live
		/// dictionary when it was only in the dead one.
		/// </summary>
		private void OnUnitRevived(Unit unit, UnitTrait trait)
		{
			var unitActor = GetUnitActor(unit.ID, true);
			
			// revive the unit actor
			unitActor.Revive();
			
			// restore from deadUnitActors to unitActors
			if (deadUnitActors.ContainsKey(unit.ID) && !unitActors.ContainsKey(unit.ID))
			{
				deadUnitActors.Remove(unit.ID);
				unitActors[unit.ID] = unitActor;
			}
		}

		/// <summary>
		/// Keeps units on a moving ground: with the ground recorded at (0,0,0) and now at (1,0,0),
		/// unitsRoot is placed at (1,0,0).
		/// </summary>
		private void Update()
		{
			if (anchoredToGround)
			{
				unitsRoot.position = levelComposition.Ground.position - groundOrigin;
			}
		}

		/// <summary>
		/// Runs after Update so the camera uses final positions. The active camera's offset eases
		/// toward the focal point and its rotation toward cameraRotationVector, or snaps to them
		/// when smoothing is off. The front shake vector is then applied on top.
		/// </summary>
		private void LateUpdate()
		{
			var camera = GetActiveCamera();
            if (camera != null)
            {
				if (followCameraFocalPoint)
				{
                    Vector3 newPosition = UseCameraSmoothing ? Vector3.SmoothDamp(camera.LocalOffset, GetCameraFocalPoint(), ref cameraCurrentVel, cameraFollowSmoothTime) : GetCameraFocalPoint();

                    camera.SetLocalOffset(newPosition);
                }

                Vector3 newRotatation = UseCameraRotationSmoothing ? Vector3.SmoothDamp(camera.LocalRotation, cameraRotationVector, ref cameraRotationCurrentVel, cameraFollowSmoothTime) : cameraRotationVector;

                camera.SetLocalRotation(newRotatation);
                camera.SetShake(frontCameraShakeVector);
            }
		}

		/// <summary>
		/// State events are disconnected before destroyed is set, because
		/// DefaultState.DisconnectEvents returns early once the flag is true.
		/// </summary>
		private void OnDestroy()
		{
			if (state != null) state.DisconnectEvents();
			destroyed = true;
			DisconnectGameHandlers();
		}

		public void ToggleWorld(bool active)
		{
			cameraBrain.gameObject.SetActive(active);

			worldRoot.SetActive(active);
		}

		public void ToggleUnits(bool active)
		{
			unitsRoot.gameObject.SetActive(active);
		}

		private bool mapBackgroundActive = false;

		/// <summary>
		/// Turning the background off also returns to the zoomed-out starting camera.
		/// </summary>
		public void ToggleMapBackground(bool active)
		{
			if (!active)
			{
				SetCameraStartingState();
			}

			this.mapBackgroundActive = active;
			this.RefreshLevel();
		}

		public void TogglePostProcessing()
		{
			if (this.postProcessLayer != null)
			{
				this.postProcessLayer.enabled = PlayerProfile.GetTogglePostProcessing();
			}
		}

		public void SetupForSquadSelect(bool isSquadSelect)
		{
			// going to squad select,
			// show the squad select level
			if (isSquadSelect)
			{
				mapBackgroundActive = false;
				RefreshLevel(squadSelectLevel);
				
				return;
			}
			
			// going away from squad select, back to the map background
			mapBackgroundActive = true;
			RefreshLevel();
		}

		private LevelAsset mapBackgroundAsset;
		public void SetMapBackgroundAsset(LevelAsset mapBackgroundAsset)
		{
			this.mapBackgroundAsset = mapBackgroundAsset;
			this.RefreshLevel();
		}

		/// <summary>
		/// Does nothing when no combat is active.
		/// </summary>
		public void GoToCombatState()
		{
			if (Game.ActiveCombat != null)
			{
				StartCoroutine(GoToState(new CombatIntroState(this, Game.ActiveCombat)));
			}
		}

		/// <summary>
		/// A null unit clears the position without recording a death. A unit that already has an
		/// actor is only reparented into the normal container for the position. A new actor is
		/// created in the normal or interstitial container, counted in IsUnitLoading until its
		/// Configure callback fires, and registered by unit ID.
		/// </summary>
		public UnitActor SetUnit(Unit unit, Combat.Position position)
		{
			if (unit == null)
			{
				RemoveUnit(position, false);
				return null;
			}
			else
			{
				if (unitActors.ContainsKey(unit.ID))
				{
					var existingUnitActor = unitActors[unit.ID];
					
					SetUnitPosition(existingUnitActor, position);
					
					return existingUnitActor;
				}
				else
				{
					UnitActor newUnitActor = Tools.AddChild<UnitActor>(!interstitialOngoing ? unitPositions[(int)position] : interstitialPositions[(int)position], unitActorPrefab, unit.ID, false);

					Texture2D newPalette = Game.GetColorPaletteForUnit(unit);

					IsUnitLoading = true;
					newUnitActor.Configure(unit.UnitClassData, unitActorSorter, unit.ID, newPalette, true, () =>
					{
						IsUnitLoading = false;
					});

					unitActors[unit.ID] = newUnitActor;
					
					return newUnitActor;
				}
			}
		}

		/// <summary>
		/// Creates an actor from a sprite name alone. It is not registered in unitActors, so only
		/// position-based removal or destroying its container clears it.
		/// </summary>
		public UnitActor SetUnit(string unitClassDataSprite, Combat.Position position)
		{
			UnitActor newUnitActor = Tools.AddChild<UnitActor>(!interstitialOngoing ? unitPositions[(int)position] : interstitialPositions[(int)position], unitActorPrefab, unitClassDataSprite, false);

			newUnitActor.Configure(unitClassDataSprite, unitActorSorter);

			return newUnitActor;
		}

		/// <summary>
		/// Both paths record the actor as dead; immediate chooses Remove over the death animation.
		/// Units without an actor are ignored.
		/// </summary>
		public void RemoveUnit(Unit unit, bool immediate)
		{
			if (unitActors.ContainsKey(unit.ID))
			{
				if (immediate)
				{
					unitActors[unit.ID].Remove();
				}
				else
				{
					unitActors[unit.ID].RemoveByDeath();
				}

				deadUnitActors[unit.ID] = unitActors[unit.ID];
				unitActors.Remove(unit.ID);
			}
		}

		/// <summary>
		/// Walks children backwards so removing one does not shift the indices still to be visited.
		/// Registered actors are removed and, when isDeath is true, kept in deadUnitActors. Actors
		/// with no unit ID or an unknown one are destroyed outright.
		/// </summary>
		public void RemoveUnit(Combat.Position position, bool isDeath = true)
		{
			Transform parent = !interstitialOngoing ? unitPositions[(int)position].transform : interstitialPositions[(int)position].transform;

			for (int i = parent.childCount - 1; i >= 0; --i)
			{
				UnitActor unitActor = parent.GetChild(i).GetComponent<UnitActor>();
				if (unitActor != null)
				{
					if (!string.IsNullOrEmpty(unitActor.UnitID) && unitActors.ContainsKey(unitActor.UnitID))
					{
						if (isDeath)
						{
							deadUnitActors[unitActor.UnitID] = unitActors[unitActor.UnitID];
						}
						unitActors.Remove(unitActor.UnitID);
						unitActor.Remove();
					}
					else
					{
						Tools.SafeDestroy(unitActor.gameObject);
					}
				}
			}
		}

		/// <summary>
		/// Always targets the normal container, whatever interstitialOngoing says.
		/// </summary>
		public void SetUnitPosition(UnitActor unitActor, Combat.Position position)
		{
			unitActor.SetParent(unitPositions[(int)position].transform, false);
		}

		/// <summary>
		/// First clears the tint on every enemy and player unit, then tints the units in every
		/// position not listed. For example, nonTintedTargets holding only Z1 tints each occupied
		/// position among the other eleven. Passing false, or a null list, just clears all tints.
		/// </summary>
		public void SetAllUnitActorDisabledTints(bool doEnable, List<Combat.Position> nonTintedTargets = null)
		{
			if (Game.ActiveCombat == null)
			{
				// In case something goes wrong we just
				// abort the method
				return;
			}

			// Reset all unit actors to normal
			// appearance first (via enabling false)
			foreach (Combat.CombatUnit enemy in Game.ActiveCombat.GetEnemyUnits())
			{
				GetUnitActor(enemy.Unit.ID)?.SetDisabledTint(false);
			}

			foreach (Combat.CombatUnit playerUnit in Game.ActiveCombat.GetPlayerUnits())
			{
				GetUnitActor(playerUnit.Unit.ID)?.SetDisabledTint(false);
			}

			// Tint every unit that is not one of the given targets
			if (doEnable && nonTintedTargets != null)
			{
				var positions = new List<Combat.Position>()
				{
					Combat.Position.A1, Combat.Position.A2, Combat.Position.A3,
					Combat.Position.B1, Combat.Position.B2, Combat.Position.B3,
					Combat.Position.Y1, Combat.Position.Y2, Combat.Position.Y3,
					Combat.Position.Z1, Combat.Position.Z2, Combat.Position.Z3,
				};

				foreach (Combat.Position nonTintedTarget in nonTintedTargets)
				{
					if (positions.Contains(nonTintedTarget))
					{
						positions.Remove(nonTintedTarget);
					}
				}

				foreach (Combat.Position leftovers in positions)
				{
					Combat.CombatUnit unit = Game.ActiveCombat.GetUnitAtPosition(leftovers);

					if (unit != null)
					{
						GetUnitActor(unit.Unit.ID)?.SetDisabledTint(true);
					}
				}
			}
		}

		/// <summary>
		/// Empty names are ignored; loading and playback continue in a coroutine.
		/// </summary>
		public void PlayEffectAnimation(UnitActor unitActor, string name, string unitSize)
		{
			if (string.IsNullOrEmpty(name)) return;

			StartCoroutine(EffectCoroutine(unitActor, name, unitSize));
		}

		/// <summary>
		/// Each address is checked with a location lookup before loading, so a missing asset yields
		/// an empty result instead of a failed load. The size-specific asset is tried first and the
		/// plain name second. After playing, the coroutine waits for the longest part of the
		/// animation before releasing the loaded asset.
		/// </summary>
		private IEnumerator EffectCoroutine(UnitActor unitActor, string name, string unitSize)
		{
			EffectAnimationAsset effectAnimationAsset = null;

			// size specific load
			if (!string.IsNullOrEmpty(unitSize))
			{
				string address = "EffectAnimations/" + name + "_" + unitSize + ".asset"; // example: EffectAnimations/AllyActionKnockUp_Small.asset
				var locationHandle = Addressables.LoadResourceLocationsAsync(address, typeof(EffectAnimationAsset));
				yield return locationHandle;
				if (locationHandle.Result.Count > 0)
				{
					var handle = Addressables.LoadAssetAsync<EffectAnimationAsset>(address);
					yield return handle;
					effectAnimationAsset = handle.Result;
				}
				Addressables.Release(locationHandle);
			}

			if (effectAnimationAsset == null)
			{
				// fall back to the animation without a size suffix
				string address = "EffectAnimations/" + name + ".asset"; // example: EffectAnimations/AllyActionKnockUp.asset
				var locationHandle = Addressables.LoadResourceLocationsAsync(address, typeof(EffectAnimationAsset));
				yield return locationHandle;
				if (locationHandle.Result.Count > 0)
				{
					var handle = Addressables.LoadAssetAsync<EffectAnimationAsset>(address);
					yield return handle;
					effectAnimationAsset = handle.Result;
				}
				Addressables.Release(locationHandle);
			}

			if (effectAnimationAsset == null)
			{
				// no animation found
				yield break;
			}

			PlayEffectAnimation(unitActor, effectAnimationAsset);

			yield return Tools.GetPooledWaitForSeconds(GetEffectAnimationDuration(effectAnimationAsset));

			Addressables.Release(effectAnimationAsset);
		}

		/// <summary>
		/// Takes the longest of the front sprite, back sprite and timeline lengths. Sprite length
		/// is frame count divided by fps, and a missing part counts as zero.
		/// </summary>
		private float GetEffectAnimationDuration(EffectAnimationAsset effectAnimationAsset)
		{
			float duration = 0f;
			if (effectAnimationAsset.frontSpriteAnimation != null)
				duration = Mathf.Max(duration, effectAnimationAsset.frontSpriteAnimation.frames.Count / effectAnimationAsset.frontSpriteAnimation.fps);
			if (effectAnimationAsset.backSpriteAnimation != null)
				duration = Mathf.Max(duration, effectAnimationAsset.backSpriteAnimation.frames.Count / effectAnimationAsset.backSpriteAnimation.fps);
			if (effectAnimationAsset.timelineAnimation != null)
				duration = Mathf.Max(duration, (float)effectAnimationAsset.timelineAnimation.duration);
			return duration;
		}

		/// <summary>
		/// Front sprites are placed slightly toward the camera (z -0.02) and back sprites slightly
		/// behind (z +0.02) the unit. Hit reactions play only for the Down and Back hit types.
		/// </summary>
		public void PlayEffectAnimation(UnitActor unitActor, EffectAnimationAsset effectAnimationAsset)
		{
			if (effectAnimationAsset != null)
			{
				if (effectAnimationAsset.frontSpriteAnimation != null)
				{
					BeginEffectAnimation(unitActor, frontEffectAnimationPool, effectAnimationAsset.frontSpriteAnimation, -0.02f);
				}

				if (effectAnimationAsset.backSpriteAnimation != null)
				{
					BeginEffectAnimation(unitActor, backEffectAnimationPool, effectAnimationAsset.backSpriteAnimation, 0.02f);
				}

				if (effectAnimationAsset.timelineAnimation != null)
				{
					StartCoroutine(PlayEffectTimeline(unitActor, effectAnimationAsset.timelineAnimation));
				}

				if (effectAnimationAsset.isHit)
				{
					switch (effectAnimationAsset.hitType)
					{
						case CombatController.PowerTriggerHitType.Down:
							unitActor.PlayHitDownAnimation();
							break;
						case CombatController.PowerTriggerHitType.Back:
							unitActor.PlayHitBackAnimation();
							break;
					}
				}
			}
		}

		/// <summary>
		/// Waits the audio delay, plays the clip, and when the clip should end with the animation,
		/// waits the remaining animation time before stopping it. A 0.5 s animation with a 0.2 s
		/// delay waits 0.3 s more.
		/// </summary>
		public IEnumerator PlayAudioForSpriteAnimation(SpriteAnimationAsset spriteAnimation)
		{
			if (spriteAnimation.audioClip == null)
			{
				yield break;
			}

			yield return Tools.GetPooledWaitForSeconds(spriteAnimation.audioDelay);

			string id = AudioController.Play(spriteAnimation.audioClip, spriteAnimation.audioVolume, false, AudioController.MixerGroup.CombatActions);
			if (spriteAnimation.stopAudioWithAnimation)
			{
				yield return Tools.GetPooledWaitForSeconds((spriteAnimation.frames.Count / spriteAnimation.fps) - spriteAnimation.audioDelay);

				if (AudioController.IsPlaying(id))
				{
					AudioController.Stop(id, 0f);
				}
			}
		}

		public IEnumerator EnterDefaultState()
		{
			yield return GoToState(new DefaultState(this, Game.PlayerSquad));
		}

		public IEnumerator EnterInterstitialCombatState(Combat combat, HashSet<string> interstitialUnits, bool isPlayerUnitPower)
		{
			yield return GoToState(new CombatInterstitialState(this, combat, interstitialUnits, isPlayerUnitPower));
		}

		public IEnumerator EnterNormalCombatState(Combat combat)
		{
			yield return GoToState(new CombatNormalState(this, combat));
		}

		/// <summary>
		/// Camping can only start from the default state; in any other state this yields nothing.
		/// </summary>
		public IEnumerator EnterCampingState()
		{
			if (state is DefaultState)
			{
				yield return GoToState(new CampingState(this));
			}
		}

		/// <summary>
		/// Enemy actors are cleared first so they end up in deadUnitActors and are destroyed by
		/// ClearDeadUnits right after. Coroutines are stopped before the next state transition is
		/// started, so the new transition is not cancelled. The map or hierarchy is opened only for
		/// a living squad on an ongoing mission with travel allowed.
		/// </summary>
		public void ExitCombat()
		{
			if (IsGameClosing)
			{
				// This ensures we don't trip over any state changes
				// while we are trying to stop
				return;
			}
			
			if (state is CombatContextState)
			{
				((CombatContextState)state).ClearEnemySquad();
			}

			ClearDeadUnits();

			StopPowerAnimation();
			base.StopAllCoroutines(); // stop effects whose context is no longer valid

			if (Game.IsPlayerSquadSet() && Game.PlayerSquad.IsSquadAlive
			    && Game.ActiveMission != null
			    && Game.ActiveMission.State == Mission.MissionState.Ongoing
			    && !Game.IsMapTravelBlocked)
			{
				// If we have an adversary cascade,
				// and we are alive, let's go there first
				if (Game.AdversaryHierarchy.PendingCascade != CascadeType.None)
				{
					// In case of death cascade, we need to check if we should
					// suppress it
					if (Game.AdversaryHierarchy.PendingCascade == CascadeType.Death)
					{
						if (Game.SuppressHierarchyDeaths)
						{
							var hierarchy = (AdversaryHierarchy)Game.AdversaryHierarchy;
							hierarchy.CheckPreviousCascade();
							
							// If we're suppressing the hierarchy deaths,
							// we're basically ignoring the cascade and opening
							// the map as usual
							MapController.Open();
						}
						else
						{
							// Otherwise we just show the hierarchy
							MapController.ShowAdversaryHierarchy(false, true);
						}
					}
					else
					{
						// Any other cascade shows the hierarchy as well
						MapController.ShowAdversaryHierarchy(true, false);
					}
				}
				else
				{
					MapController.Open();
				}
			}

			if (Game.IsPlayerSquadSet())
			{
				StartCoroutine(EnterDefaultState());
			}
			else
			{
				StartCoroutine(GoToState(new DisconnectedState(this)));
			}
		}

		/// <summary>
		/// Destroys every dead actor whose GameObject still exists and empties the dictionary, so
		/// those actors can no longer be revived.
		/// </summary>
		public void ClearDeadUnits()
		{
			foreach (KeyValuePair<string, UnitActor> entry in deadUnitActors)
			{
				if (entry.Value?.gameObject != null)
				{
					Tools.SafeDestroy(entry.Value.gameObject);
				}
			}
			deadUnitActors.Clear();
		}

		public void ResetUnits()
		{
			ClearScene();
			ShowPlayerSquad();
		}

		/// <summary>
		/// For each position from A1 to Y3, actors already in the normal container are made visible
		/// again, since the interstitial hid them. Interstitial children are then moved back with
		/// their world position kept and a 0.2 s return animation. For player positions, camping
		/// children are also moved back and leave their camping idle state. Each loop takes child 0
		/// until none are left, because reparenting removes the child from the source.
		/// interstitialOngoing is cleared at the end.
		/// </summary>
		public void SetUnitsInNormalCombatPositions()
		{
			for (int i = (int)Combat.Position.A1; i <= (int)Combat.Position.Y3; ++i)
			{
				Transform toIndex = unitPositions[i].transform;
				// Move all units back to their fixed positions container
				Transform fromIndex;

				for (int k = 0, l = toIndex.childCount; k < l; k++)
				{
					var unitActor = toIndex.GetChild(k).GetComponent<UnitActor>();
					if (unitActor != null)
					{
						unitActor.Visible = true;
					}
				}

				fromIndex = interstitialPositions[i].transform;
				while (fromIndex.childCount > 0)
				{
					Transform child = fromIndex.transform.GetChild(0);
					UnitActor unitActor = child.GetComponent<UnitActor>();

					if (unitActor != null)
					{
						unitActor.SetParent(toIndex, true);
						unitActor.PlayReturnAnimation(0.2f);
					}
					else
					{
						child.SetParent(toIndex, false);
					}
				}

				// Important to reset transform back to where it
				// was when the interstitial started
				fromIndex.localPosition = initialInterstitialPositions[i];
				
				// Return units from the camping positions as well
				if (i <= (int)Combat.Position.B3)
				{
					var campIndex = campingPositions[i].transform;
					
					while (campIndex.childCount > 0)
					{
						Transform child = campIndex.transform.GetChild(0);
						UnitActor unitActor = child.GetComponent<UnitActor>();

						if (unitActor != null)
						{
							// Move the unit actor back to full
							// idle state
							if (unitActor.State == UnitActor.UnitActorState.Camping)
							{
								unitActor.GoToFullIdleState();
							}
							
							unitActor.SetParent(toIndex, true);
							unitActor.CachedTransform.localRotation = Quaternion.identity;
							unitActor.PlayReturnAnimation(0.2f);
						}
						else
						{
							child.SetParent(toIndex, false);
						}
					}
				}
			}

			interstitialOngoing = false;
		}

		/// <summary>
		/// Passes every live actor's unit ID, so all units move and none are hidden.
		/// </summary>
		public void SetUnitsInInterstitialCombatPositions() => SetUnitsInInterstitialCombatPositions(new HashSet<string>(unitActors.Keys));

		/// <summary>
		/// The flag is set first so any SetUnit or RemoveUnit during the interstitial addresses the
		/// interstitial containers. Player positions A1–B3 and enemy positions Z1–Y3 are moved in
		/// two passes.
		/// </summary>
		public void SetUnitsInInterstitialCombatPositions(HashSet<string> unitIDs)
		{
			interstitialOngoing = true;
			
			int frontRowMoved = 0;
			for (Combat.Position i = Combat.Position.A1; i <= Combat.Position.B3; ++i)
			{
				if (MoveUnitActorToInterstitialPosition(unitIDs, i))
				{
					frontRowMoved++;
				}
			}

			int backRowMoved = 0;
			for (Combat.Position i = Combat.Position.Z1; i <= Combat.Position.Y3; ++i)
			{
				if (MoveUnitActorToInterstitialPosition(unitIDs, i))
				{
					backRowMoved++;
				}
			}
		}

		/// <summary>
		/// Player positions get their actor moved into the camping container in camping idle, with
		/// rotation reset. It stays visible only when the squad still has that unit with health
		/// above zero. Enemy actors are hidden. Any previous squad leader actor is then replaced by
		/// a newly configured one, tracked by the loading counter.
		/// </summary>
		public void SetUnitsInCampingPositions()
		{
			if (!(state is CampingState))
			{
				return;
			}

			for (Combat.Position i = Combat.Position.A1; i <= Combat.Position.Z3; ++i)
			{
				var unitActor = GetUnitActor(i, PositionContext.Combat);
				
				if (unitActor != null)
				{
					var unit = Game.PlayerSquad.GetUnitByID(unitActor.UnitID);
					
					unitActor.Visible = i <= Combat.Position.B3 && unit != null && unit.CurrentHealth > 0;

					if (i <= Combat.Position.B3)
					{
						unitActor.GoToCampingIdleState();
						unitActor.SetParent(campingPositions[(int)i].transform, true);
						unitActor.CachedTransform.localRotation = Quaternion.identity;
						unitActor.UI.UpdateSubcomponentTransforms();
						unitActor.PlayReturnAnimation(0f);
					}
				}
			}
			
			Tools.DestroyChildren(squadLeaderPosition);
			
			var squadLeaderUnitActor = Tools.AddChild<UnitActor>(squadLeaderPosition, unitActorPrefab, Game.SquadLeaderUnit.ID, false);

			Texture2D palette = Game.GetColorPaletteForUnit(Game.SquadLeaderUnit);

			IsUnitLoading = true;
			squadLeaderUnitActor.Configure(Game.SquadLeaderUnit.UnitClassData, unitActorSorter, Game.SquadLeaderUnit.ID, palette, true, () =>
			{
				IsUnitLoading = false;
			});
			
			squadLeaderUnitActor.GoToCampingIdleState();
		}

		public void EnableAllUnitOutlines(bool doEnable)
		{
			foreach (UnitActor actor in unitActors.Values)
			{
				actor.EnableOutline(doEnable, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
			}
		}

		public void SetAllUnitUISortOrderPriorties(bool isHighPriority)
		{
			foreach (UnitActor actor in unitActors.Values)
			{
				actor.UI.SetIsHighSortingPriority(isHighPriority);
			}
		}

		public void ToggleComboAttackScreenEffects(bool doEnable)
		{
			comboPowerScreenEffects.Toggle(doEnable);
		}

		/// <summary>
		/// Dead actors are returned only when asked for, and only when no live actor has that ID.
		/// </summary>
		public UnitActor GetUnitActor(string unitID, bool includeDeadActors = false)
		{
			if (unitActors.ContainsKey(unitID))
			{
				return unitActors[unitID];
			}
			else if (includeDeadActors && deadUnitActors.ContainsKey(unitID))
			{
				return deadUnitActors[unitID];
			}

			return null;
		}

		/// <summary>
		/// Returns the last child that carries a UnitActor. A camping lookup past the end of the
		/// camping list returns null instead of indexing out of range.
		/// </summary>
		public UnitActor GetUnitActor(Combat.Position position, PositionContext context = PositionContext.Combat)
		{
			int positionIndex = (int)position;
			
			if (context == PositionContext.Camping && positionIndex >= campingPositions.Count)
				return null;

			var parent = context == PositionContext.Camping
				? campingPositions[positionIndex].transform
				: !interstitialOngoing ? unitPositions[positionIndex].transform : interstitialPositions[positionIndex].transform;

			for (int i = parent.childCount - 1; i >= 0; --i)
			{
				UnitActor unitActor = parent.GetChild(i).GetComponent<UnitActor>();
				if (unitActor != null)
				{
					return unitActor;
				}
			}

			return null;
		}

		/// <summary>
		/// Camping context has containers only for player positions, so enemy positions resolve to
		/// Vector3.zero. Unknown contexts also give zero.
		/// </summary>
		public Vector3 GetWorldPosition(PositionContext context, Combat.Position position)
		{
			switch (context)
			{
				case PositionContext.CombatInterstitial: return interstitialPositions[(int)position].transform.position;
				case PositionContext.Camping:
					return (int)position <= (int)Combat.Position.B3
						? campingPositions[(int)position].transform.position
						: Vector3.zero;
				case PositionContext.Combat:
					return unitPositions[(int)position].transform.position;
				default:
					return Vector3.zero;
			}
		}

		/// <summary>
		/// Resolves only units of the player squad that have a live actor; anything else gives
		/// Vector3.zero.
		/// </summary>
		public Vector3 GetWorldPosition(PositionContext context, Unit unit)
		{
			if (unit != null && unitActors.ContainsKey(unit.ID))
			{
				Squad squad = Game.PlayerSquad;

				if (squad.FrontTopUnit == unit) return GetWorldPosition(context, Combat.Position.A1);
				if (squad.FrontMiddleUnit == unit) return GetWorldPosition(context, Combat.Position.A2);
				if (squad.FrontBottomUnit == unit) return GetWorldPosition(context, Combat.Position.A3);
				if (squad.BackTopUnit == unit) return GetWorldPosition(context, Combat.Position.B1);
				if (squad.BackMiddleUnit == unit) return GetWorldPosition(context, Combat.Position.B2);
				if (squad.BackBottomUnit == unit) return GetWorldPosition(context, Combat.Position.B3);
			}
			return Vector3.zero;
		}

		/// <summary>
		/// A and Z positions count as front row; every other position is back row.
		/// </summary>
		public bool IsPositionFrontRow(Combat.Position position)
		{
			if (position == Combat.Position.A1 ||
				position == Combat.Position.A2 ||
				position == Combat.Position.A3 ||
				position == Combat.Position.Z1 ||
				position == Combat.Position.Z2 ||
				position == Combat.Position.Z3)
			{
				return true;
			}

			return false;
		}

		public bool IsPositionBackRow(Combat.Position position)
		{
			return !IsPositionFrontRow(position);
		}

		/// <summary>
		/// True for identical positions, or for positions on the same side in the same row. A1 and
		/// A3 match; A1 and Z1 do not, since they are on different sides.
		/// </summary>
		public bool ArePositionsSameRow(Combat.Position position1, Combat.Position position2)
		{
			if (position1 == position2) return true;

			if ((IsPlayerPosition(position1) && IsPlayerPosition(position2)) ||
				(IsEnemyPosition(position1) && IsEnemyPosition(position2)))
			{
				if (IsPositionFrontRow(position1) && IsPositionFrontRow(position2)) return true;
				if (IsPositionBackRow(position1) && IsPositionBackRow(position2)) return true;
			}

			return false;
		}

		/// <summary>
		/// Pairs each front slot with the back slot of the same index on the same side, in either
		/// order: A1 with B1, Z2 with Y2, and so on.
		/// </summary>
		public bool ArePositionsFrontAndBackToEachOther(Combat.Position position1, Combat.Position position2)
		{
			if (position1 == Combat.Position.A1 && position2 == Combat.Position.B1) return true;
			if (position1 == Combat.Position.A2 && position2 == Combat.Position.B2) return true;
			if (position1 == Combat.Position.A3 && position2 == Combat.Position.B3) return true;
			if (position1 == Combat.Position.B1 && position2 == Combat.Position.A1) return true;
			if (position1 == Combat.Position.B2 && position2 == Combat.Position.A2) return true;
			if (position1 == Combat.Position.B3 && position2 == Combat.Position.A3) return true;

			if (position1 == Combat.Position.Z1 && position2 == Combat.Position.Y1) return true;
			if (position1 == Combat.Position.Z2 && position2 == Combat.Position.Y2) return true;
			if (position1 == Combat.Position.Z3 && position2 == Combat.Position.Y3) return true;
			if (position1 == Combat.Position.Y1 && position2 == Combat.Position.Z1) return true;
			if (position1 == Combat.Position.Y2 && position2 == Combat.Position.Z2) return true;
			if (position1 == Combat.Position.Y3 && position2 == Combat.Position.Z3) return true;

			return false;
		}

		public bool IsPlayerPosition(Combat.Position position)
		{
			if (position == Combat.Position.A1 ||
				position == Combat.Position.A2 ||
				position == Combat.Position.A3 ||
				position == Combat.Position.B1 ||
				position == Combat.Position.B2 ||
				position == Combat.Position.B3)
			{
				return true;
			}

			return false;
		}

		public bool IsEnemyPosition(Combat.Position position)
		{
			return !IsPlayerPosition(position);
		}

		/// <summary>
		/// Multiplies the three factors. Power scale 0.5 with fast forward 2 and UI scale 1 gives
		/// Time.timeScale 1.
		/// </summary>
		private void RefreshMasterTimeScale()
		{
			Time.timeScale = this.combatPowerTimeScale * this.FastForwardingTimeScale * this.uiTimeScale;
		}

		/// <summary>
		/// Background and override assets are applied directly after unloading the current level
		/// asset. Otherwise the game's current level is loaded asynchronously only when it differs
		/// from the loaded asset name. IsLevelLoading stays set and the container hidden until
		/// OnLevelAssetLoaded runs.
		/// </summary>
		private void RefreshLevel(LevelAsset currentGameLevelOverride = null)
		{
			if (mapBackgroundActive)
			{
				// To play more nicely with Addressables memory management,
				// we need to remove the current asset by name first
				AssetLoader<LevelAssetLoader, LevelAsset>.Unload(this.gameObject);

				this.OnLevelAssetLoaded(mapBackgroundAsset);
			}
			else if(currentGameLevelOverride != null)
			{
				// To play more nicely with Addressables memory management,
				// we need to remove the current asset by name first
				AssetLoader<LevelAssetLoader, LevelAsset>.Unload(this.gameObject);
				
				// If we have a level overwrite, we aren't loading from the game data
				this.OnLevelAssetLoaded(currentGameLevelOverride);
			}
			else
			{
				if (AssetLoader<LevelAssetLoader, LevelAsset>.GetCurrentAssetName(this.gameObject) != Game.CurrentLevel)
				{
					IsLevelLoading = true;
					levelContainer.SetActive(false);

					LevelAssetLoader.Load(this.gameObject, Game.CurrentLevel, this.OnLevelAssetLoaded);
				}
                else
                {
					levelContainer.SetActive(true);
					cameraBrain.gameObject.SetActive(true);
				}
			}
		}

		/// <summary>
		/// Clears the loading flag that CampingState waits on. A null asset hides the level
		/// container. A composition replaces all previous children of the container, and the units
		/// are then anchored to its ground.
		/// </summary>
		private void OnLevelAssetLoaded(LevelAsset levelAsset)
		{
			IsLevelLoading = false;

			if (levelAsset == null)
			{
				levelContainer.SetActive(false);
				return;
			}
			else
			{
				levelContainer.SetActive(true);
				cameraBrain.gameObject.SetActive(true);
			}

			if (levelAsset.levelComposition != null)
			{
				Tools.DestroyChildren(levelContainer);

				levelComposition = Tools.AddChild<LevelComposition>(levelContainer, levelAsset.levelComposition.gameObject, levelAsset.levelComposition.name, false);
				AnchorUnitsToGround();
			}
		}

		/// <summary>
		/// Interstitial actors are moved back first so destroying the normal containers removes
		/// them too. Coroutines are stopped because their effects refer to actors about to be
		/// destroyed. unitActors is replaced by a new dictionary rather than cleared.
		/// </summary>
		private void ClearScene()
		{
			if (interstitialOngoing)
			{
				SetUnitsInNormalCombatPositions();
			}

			interstitialOngoing = false;

			ClearDeadUnits();

			for (int i = 0, count = unitPositions.Count; i < count; ++i)
			{
				Tools.DestroyChildren(unitPositions[i].gameObject);
			}

			StopPowerAnimation();
			base.StopAllCoroutines(); // stop effects whose context is no longer valid

			unitActors = new Dictionary<string, UnitActor>();
		}

		/// <summary>
		/// Places each occupied slot's unit, then calls SetUnit with null for each empty slot. That
		/// clears the position without treating it as a death.
		/// </summary>
		private void ShowPlayerSquad()
		{
			if (Game.IsPlayerSquadSet())
			{
				if (Game.PlayerSquad.FrontTopUnit != null)
				{
					SetUnit(Game.PlayerSquad.FrontTopUnit, Combat.Position.A1);
				}
				if (Game.PlayerSquad.FrontMiddleUnit != null)
				{
					SetUnit(Game.PlayerSquad.FrontMiddleUnit, Combat.Position.A2);
				}
				if (Game.PlayerSquad.FrontBottomUnit != null)
				{
					SetUnit(Game.PlayerSquad.FrontBottomUnit, Combat.Position.A3);
				}
				if (Game.PlayerSquad.BackTopUnit != null)
				{
					SetUnit(Game.PlayerSquad.BackTopUnit, Combat.Position.B1);
				}
				if (Game.PlayerSquad.BackMiddleUnit != null)
				{
					SetUnit(Game.PlayerSquad.BackMiddleUnit, Combat.Position.B2);
				}
				if (Game.PlayerSquad.BackBottomUnit != null)
				{
					SetUnit(Game.PlayerSquad.BackBottomUnit, Combat.Position.B3);
				}

				// Clear the positions that have no unit in the squad
				if (Game.PlayerSquad.FrontTopUnit == null)
				{
					SetUnit(Game.PlayerSquad.FrontTopUnit, Combat.Position.A1);
				}
				if (Game.PlayerSquad.FrontMiddleUnit == null)
				{
					SetUnit(Game.PlayerSquad.FrontMiddleUnit, Combat.Position.A2);
				}
				if (Game.PlayerSquad.FrontBottomUnit == null)
				{
					SetUnit(Game.PlayerSquad.FrontBottomUnit, Combat.Position.A3);
				}
				if (Game.PlayerSquad.BackTopUnit == null)
				{
					SetUnit(Game.PlayerSquad.BackTopUnit, Combat.Position.B1);
				}
				if (Game.PlayerSquad.BackMiddleUnit == null)
				{
					SetUnit(Game.PlayerSquad.BackMiddleUnit, Combat.Position.B2);
				}
				if (Game.PlayerSquad.BackBottomUnit == null)
				{
					SetUnit(Game.PlayerSquad.BackBottomUnit, Combat.Position.B3);
				}
			}
		}

		/// <summary>
		/// Each of the six slots goes through SetUnit, so empty enemy slots clear their positions.
		/// </summary>
		private void ShowEnemySquad(Squad squad)
		{
			SetUnit(squad.FrontTopUnit, Combat.Position.Z1);
			SetUnit(squad.FrontMiddleUnit, Combat.Position.Z2);
			SetUnit(squad.FrontBottomUnit, Combat.Position.Z3);
			SetUnit(squad.BackTopUnit, Combat.Position.Y1);
			SetUnit(squad.BackMiddleUnit, Combat.Position.Y2);
			SetUnit(squad.BackBottomUnit, Combat.Position.Y3);
		}

		/// <summary>
		/// Actors whose ID is in the set move to the interstitial container with world position
		/// kept and a return animation. The others stay put but are hidden. Returns whether
		/// anything moved.
		/// </summary>
		private bool MoveUnitActorToInterstitialPosition(HashSet<string> unitIDs, Combat.Position position)
		{
			bool didMove = false;
			UnitActor[] unitActors = unitPositions[(int)position].transform.GetComponentsInChildren<UnitActor>();
			Transform toTransform = interstitialPositions[(int)position].transform;

			for (int i = 0, count = unitActors.Length; i < count; ++i)
			{
				if (unitIDs.Contains(unitActors[i].UnitID))
				{
					unitActors[i].SetParent(toTransform, true);
					unitActors[i].PlayReturnAnimation(0.2f);
					didMove = true;
				}
				else
				{
					unitActors[i].Visible = false;
				}
			}

			return didMove;
		}

		/// <summary>
		/// Resets unitsRoot to the origin and records the ground's current position as the
		/// reference that Update measures later ground movement against.
		/// </summary>
		private void AnchorUnitsToGround()
		{
			anchoredToGround = false;
			unitsRoot.position = Vector3.zero;

			if (unitsRoot != null && levelComposition != null)
			{
				unitsRoot.position = Vector3.zero;

				if (levelComposition.Ground != null)
				{
					groundOrigin = levelComposition.Ground.position;
					anchoredToGround = true;
				}
			}
		}

		/// <summary>
		/// The effect is placed at the actor's position before the animation is assigned, then
		/// offset in z and tilted 10° about X. It is released back to its pool after frame count
		/// divided by fps seconds.
		/// </summary>
		private void BeginEffectAnimation(UnitActor unitActor, ObjectPool pool,
			SpriteAnimationAsset spriteAnimation, float zOffset)
		{
			var effectAnimation = pool.Obtain<BasicSpriteAnimation>();

			effectAnimation.transform.position = unitActor.transform.position; // We align before setting the animation

			effectAnimation.SpriteAnimation = spriteAnimation;
			effectAnimation.LocalPosition += new Vector3(0f, 0f, zOffset);
			effectAnimation.LocalRotation = Quaternion.Euler(10f, 0f, 0f);

			StartCoroutine(ReleaseEffectAnimation(effectAnimation, pool, spriteAnimation.frames.Count / spriteAnimation.fps));
		}

		private IEnumerator ReleaseEffectAnimation(BasicSpriteAnimation effectAnimation, ObjectPool pool, float delay)
		{
			yield return Tools.GetPooledWaitForSeconds(delay);

			pool.Release(effectAnimation);
		}

		/// <summary>
		/// Polls every frame until the auxiliary timeline stops, then cleans up without returning
		/// the unit to idle.
		/// </summary>
		private IEnumerator PlayEffectTimeline(UnitActor unitActor, TimelineAsset timelineAnimation)
		{
			PowerAnimationData animation = this.PlayAuxiliaryAnimation(unitActor, timelineAnimation);

			while (animation.IsPlaying())
			{
				yield return null;
			}

			animation.CleanUp(false);
		}

		/// <summary>
		/// The old state finishes exiting and stops listening before the new one is stored. The new
		/// state connects events before OnEnter runs, so events raised during entry reach it. A
		/// null state leaves the controller without one.
		/// </summary>
		private IEnumerator GoToState(WorldContextState newState)
		{
			if (state != null)
			{
				yield return state.OnExit();
				state.DisconnectEvents();
			}

			state = newState;
			if (state != null)
			{
				state.ConnectEvents();
				yield return state.OnEnter();
			}
		}

		public void SetCameraFocalPoint(Vector3 point)
		{
			cameraFocalPoint.localPosition = point;
		}

		public Vector3 GetCameraFocalPoint()
		{
			return cameraFocalPoint.localPosition;
		}

		public void ResetCameraFocalPoint()
		{
			cameraFocalPoint.localPosition = Vector3.zero;
		}

		public void SetActiveCameraNoiseFrequencyGain(float amount)
		{
			var camera = GetActiveCamera();

            if (camera != null)
            {
                camera.SetNoiseFrequencyGain(amount);
            }
        }

        public void EnableFastForwardingCameraEffect(bool doEnable)
        {
			if (uiCamera != null)
			{
				uiCamera.EnableFastForwardEffect(doEnable);
			}
		}

		/// <summary>
		/// The four turn and target cameras are the ones switched here; the default, zoomed-out and
		/// interstitial cameras are left as they are.
		/// </summary>
		public void TransitionToDefaultCamera()
		{
			playerTurnCamera.gameObject.SetActive(false);
			enemyTurnCamera.gameObject.SetActive(false);
			targetPlayerCamera.gameObject.SetActive(false);
			targetEnemyCamera.gameObject.SetActive(false);
		}

		public void TransitionToEnemyTurnCamera()
		{
			playerTurnCamera.gameObject.SetActive(false);
			enemyTurnCamera.gameObject.SetActive(true);
			targetPlayerCamera.gameObject.SetActive(false);
			targetEnemyCamera.gameObject.SetActive(false);
		}

		public void TransitionToPlayerTurnCamera()
		{
			playerTurnCamera.gameObject.SetActive(true);
			enemyTurnCamera.gameObject.SetActive(false);
			targetPlayerCamera.gameObject.SetActive(false);
			targetEnemyCamera.gameObject.SetActive(false);
		}

		/// <summary>
		/// Leaves the player-turn camera on alongside the player-target camera; the enemy-target
		/// variant does the same.
		/// </summary>
		public void TransitionToTargetPlayerCamera()
		{
			playerTurnCamera.gameObject.SetActive(true);
			enemyTurnCamera.gameObject.SetActive(false);
			targetPlayerCamera.gameObject.SetActive(true);
			targetEnemyCamera.gameObject.SetActive(false);
		}

		public void TransitionToTargetEnemyCamera()
		{
			playerTurnCamera.gameObject.SetActive(true);
			enemyTurnCamera.gameObject.SetActive(false);
			targetPlayerCamera.gameObject.SetActive(false);
			targetEnemyCamera.gameObject.SetActive(true);
		}

		public void ResetWorldCameraTransforms()
		{
			var cameraEnumerator = worldCameras.Values;

			foreach (var camera in cameraEnumerator)
			{
				camera.RevertTransformToStartingValues();
			}
		}

		public void ResetWorldCameraShaking()
		{
			var cameraEnumerator = worldCameras.Values;

			foreach (var camera in cameraEnumerator)
			{
				camera.RevertShake();
			}
		}

		public void ResetWorldCameraNoise()
		{
			var cameraEnumerator = worldCameras.Values;

			foreach (var camera in cameraEnumerator)
			{
				camera.RevertNoiseFrequencyGain();
			}
		}

		public void SetCameraStartingState()
		{
            EnableOneCamera(zoomedOutCamera);
		}

		/// <summary>
		/// Following is turned off so LateUpdate does not fight the reset focal point. One frame is
		/// yielded so the brain can start its blend. While it blends, the post-process volume fades
		/// in over half the blend and out over the other half: a 1 s blend gives 0.5 s each way. It
		/// then waits for the blend to end before offsets are zeroed and following resumes.
		/// </summary>
		public IEnumerator TransitionCameraToInterstitial(bool isPlayerUnitPower)
		{
			// We'll disable following the camera
			// focal point, so we can overwrite it
			// for the purposes of this transition
			followCameraFocalPoint = false;

			enemyTurnCamera.gameObject.SetActive(false);
			playerTurnCamera.gameObject.SetActive(false);
			targetPlayerCamera.gameObject.SetActive(false);
			targetEnemyCamera.gameObject.SetActive(false);

			(isPlayerUnitPower ? playerInterstitialCamera : enemyInterstitialCamera).gameObject.SetActive(true);

			SetCameraFocalPoint(Vector3.zero);
			yield return null;

			if (cameraBrain.ActiveBlend != null)
			{
				float tweenDuration = cameraBrain.ActiveBlend.Duration;

				transitionToInterstitialPPVolume.gameObject.SetActive(true);
				transitionToInterstitialPPVolume.weight = 0f;

				yield return DOTween.To(() => transitionToInterstitialPPVolume.weight,
					x => transitionToInterstitialPPVolume.weight = x, 1f, tweenDuration * 0.5f
					).SetEase(Ease.InQuad).WaitForCompletion();

				yield return DOTween.To(() => transitionToInterstitialPPVolume.weight,
					x => transitionToInterstitialPPVolume.weight = x, 0f, tweenDuration * 0.5f
					).SetEase(Ease.OutQuad).WaitForCompletion();

				transitionToInterstitialPPVolume.gameObject.SetActive(false);

				yield return new WaitWhile(() => cameraBrain.ActiveBlend != null);
			}

			// Restore camera offsets to default
			ResetAllCameraLocalOffsets();

			// And back on it goes
			followCameraFocalPoint = true;
		}

		/// <summary>
		/// Leaves only the default camera on, then also enables the camera for the current combat
		/// phase. The volume fade follows the same timing as the interstitial transition.
		/// </summary>
		public IEnumerator TransitionCameraToNormal()
		{
			followCameraFocalPoint = false;

			EnableOneCamera(defaultCamera);

			(CombatController.CurrentPhase == CombatController.Phase.Enemy
				? enemyTurnCamera
				: CombatController.CurrentPhase == CombatController.Phase.Player
				? playerTurnCamera
				: defaultCamera).gameObject.SetActive(true);

			SetCameraFocalPoint(Vector3.zero);
			yield return null;

			if (cameraBrain.ActiveBlend != null)
			{
				float tweenDuration = cameraBrain.ActiveBlend.Duration;

				transitionToInterstitialPPVolume.gameObject.SetActive(true);
				transitionToInterstitialPPVolume.weight = 0f;

				yield return DOTween.To(() => transitionToInterstitialPPVolume.weight,
					x => transitionToInterstitialPPVolume.weight = x, 1f, tweenDuration * 0.5f
					).SetEase(Ease.InQuad).WaitForCompletion();

				yield return DOTween.To(() => transitionToInterstitialPPVolume.weight,
					x => transitionToInterstitialPPVolume.weight = x, 0f, tweenDuration * 0.5f
					).SetEase(Ease.OutQuad).WaitForCompletion();

				transitionToInterstitialPPVolume.gameObject.SetActive(false);

				yield return new WaitWhile(() => cameraBrain.ActiveBlend != null);
			}

			// Restore camera offsets to default
			ResetAllCameraLocalOffsets();

			followCameraFocalPoint = true;
		}

		/// <summary>
		/// Starts from the zoomed-out camera alone and turns on the default camera a frame later so
		/// the brain blends between them; the cutscene transition does the same.
		/// </summary>
		public IEnumerator TransitionToCamaraderieCamera()
		{
			EnableOneCamera(zoomedOutCamera);

			SetCameraFocalPoint(Vector3.zero);
			yield return null;

			defaultCamera.gameObject.SetActive(true);
			
			yield return null;

			ResetAllCameraLocalOffsets();
		}

		public IEnumerator TransitionToCutsceneCamera()
		{
			EnableOneCamera(zoomedOutCamera);

			SetCameraFocalPoint(Vector3.zero);
			yield return null;

			defaultCamera.gameObject.SetActive(true);

			yield return null;

			ResetAllCameraLocalOffsets();
		}

		/// <summary>
		/// Tweens the front shake vector that LateUpdate applies, suspending focal-point following.
		/// On completion the vector is zeroed and following resumes.
		/// </summary>
		public void ShakeFrontCamera(float duration, float strength = 0.5f, int vibrato = 100, float preDelay = 0f)
		{
			followCameraFocalPoint = false; // to prevent interfering with the follow target

			DOTween.Shake(
				() => frontCameraShakeVector, x => frontCameraShakeVector = x,
				duration, strength, vibrato).SetDelay(preDelay)
				.OnComplete(() =>
				{
					frontCameraShakeVector = Vector3.zero;
					followCameraFocalPoint = true;
				});
		}

		/// <summary>
		/// Each field must reference a distinct virtual camera, since Dictionary.Add throws on a
		/// repeated key.
		/// </summary>
		private void InitCameras()
		{
			worldCameras.Add(zoomedOutCamera.VirtualCamera, zoomedOutCamera);
			worldCameras.Add(defaultCamera.VirtualCamera, defaultCamera);
			worldCameras.Add(enemyTurnCamera.VirtualCamera, enemyTurnCamera);
			worldCameras.Add(playerTurnCamera.VirtualCamera, playerTurnCamera);
			worldCameras.Add(targetPlayerCamera.VirtualCamera, targetPlayerCamera);
			worldCameras.Add(targetEnemyCamera.VirtualCamera, targetEnemyCamera);
			worldCameras.Add(enemyInterstitialCamera.VirtualCamera, enemyInterstitialCamera);
			worldCameras.Add(playerInterstitialCamera.VirtualCamera, playerInterstitialCamera);
		}

		/// <summary>
		/// Returns null when the brain has no active camera or it is not one of the registered
		/// cameras; LateUpdate then skips the camera update.
		/// </summary>
		private WorldCameraController2DX GetActiveCamera()
		{
			if (cameraBrain.ActiveVirtualCamera != null && worldCameras.ContainsKey(cameraBrain.ActiveVirtualCamera))
			{
				return worldCameras[cameraBrain.ActiveVirtualCamera];
			}

			return null;
		}

		/// <summary>
		/// Enables only the given camera. Passing null disables every registered camera.
		/// </summary>
		private void EnableOneCamera(WorldCameraController2DX cam)
		{
			foreach (var gameCamera in worldCameras.Values)
			{
				if (cam != null && cam == gameCamera)
				{
					gameCamera.gameObject.SetActive(true);
				}
				else
				{
					gameCamera.gameObject.SetActive(false);
				}
			}
		}

		private void ResetAllCameraLocalOffsets()
		{
			foreach (var camera in worldCameras.Values)
			{
				camera.SetLocalOffset(Vector3.zero);
			}
		}

		/// <summary>
		/// Runtime binding target for one power timeline. ConnectPowerAnimation binds it to every
		/// track output, so timeline clips call its methods to move units, spawn effects and change
		/// shared world state. Spawned objects are tracked by ID and destroyed in CleanUp or Reset.
		/// A combo attaches a partner instance that starts suppressed.
		/// </summary>
		public class PowerAnimationData : ScriptableObject
		{
			private WorldController worldController;
			
			private PlayableDirector playableDirector;
			private bool isPartner;
			private bool isAuxiliary;
			private bool suppress;

			/// <summary>
			/// The partner, when given, gets its own director and timeline and is marked as
			/// partner, which also makes it start suppressed.
			/// </summary>
			public static PowerAnimationData Create(WorldController worldController, UnitActor unitActor,
				string powerID, UnitActor partnerActor, string partnerPowerID)
			{
				PowerAnimationData data = CreateInstance<PowerAnimationData>();

				data.Initialize(worldController, unitActor, unitActor.UnitAsset.powerAnimationMapping[powerID].powerTimeline,
					false, false);

				if (partnerActor != null)
				{
					PowerAnimationData partnerData = CreateInstance<PowerAnimationData>();
					partnerData.Initialize(worldController, partnerActor, partnerActor.UnitAsset.powerAnimationMapping[partnerPowerID].powerTimeline,
						true, false);

					data.partnerAnimation = partnerData;
				}

				return data;
			}

			public static PowerAnimationData Create(WorldController worldController, UnitActor unitActor,
				TimelineAsset timeline, bool isAuxiliary)
			{
				PowerAnimationData data = CreateInstance<PowerAnimationData>();
				data.Initialize(worldController, unitActor, timeline,
					false, isAuxiliary);

				return data;
			}

			private Dictionary<string, EffectSprite> timelineEffectSprites;
			private Dictionary<string, ParticleSystem> timelineParticleSystems;
			private Dictionary<string, AudioSource> timelineAudioSources;
			private Dictionary<string, Light> timelineLights;
			private Dictionary<string, PostProcessVolume> timelinePostProcessVolumes;
			private Dictionary<string, CinemachineImpulseSource> timelineImpulseSources;

			private UnitActor timelineUnitActor;

			private PowerAnimationData partnerAnimation;

			public void SetTimelineUnitFrame(SpriteAnimationAsset animation, int frame)
			{
				timelineUnitActor.SetFrame(animation, frame);
			}

			public void SetTimelineUnitFlipped(bool flipped)
			{
				timelineUnitActor.SetFlipped(flipped);
			}

			public void ToggleTimelineUnit(bool toggle)
			{
				timelineUnitActor.SpriteAnimationDisabled = !toggle;
			}

			public void ReturnTimelineToIdle()
			{
				timelineUnitActor.GoToIdleState();
			}

			public void SetTimelineUnitDead()
			{
				timelineUnitActor.GoToDeadState();
			}

			/// <summary>
			/// Partners never trigger hits or results, so each trigger is handled once, by the main
			/// animation.
			/// </summary>
			public void TriggerHitAnimationsOnly(CombatController.PowerTriggerHitType hitType)
			{
				if (isPartner) return;

				OnHitAnimationsTriggered(hitType);
			}

			/// <summary>
			/// The event fires at once. Pending power results are processed at the end of the
			/// frame, and only if any remain then.
			/// </summary>
			public void TriggerPowerResult(CombatController.PowerTriggerType type, CombatController.PowerTriggerHitType hitType = CombatController.PowerTriggerHitType.Back)
			{
				if (isPartner) return;

				OnPowerResultTriggered(type, hitType);

				// process the power results at the end of the frame
				worldController.StartCoroutine(TriggerPowerResultEndOfFrame(type, hitType));
			}

			private IEnumerator TriggerPowerResultEndOfFrame(CombatController.PowerTriggerType type, CombatController.PowerTriggerHitType hitType)
			{
				yield return new WaitForEndOfFrame();

				if (worldController.CombatController.HasPowerResultsToProcess())
				{
					worldController.CombatController.TriggerPowerResultsToProcess(type, hitType);
				}
			}

			public Vector3 GetTimelineUnitPosition(bool centered = false, bool worldSpace = false)
			{
				Vector3 result = worldSpace ? this.timelineUnitActor.CachedTransform.position :
					this.timelineUnitActor.CachedTransform.localPosition;

				if (centered)
				{
					result += this.timelineUnitActor.VisualCenterOffset;
				}

				return result;
			}

			/// <summary>
			/// Without pending results it returns a single zero position, so averaging in
			/// GetTimelineTargetFocalPoint never divides by zero.
			/// </summary>
			public IList<Vector3> GetTimelineTargetPosition(bool centered = false)
			{
				if (worldController.CombatController.HasPowerResultsToProcess())
				{
					return worldController.CombatController.GetPowerResultTargetPositions(
						centered, this.timelineUnitActor);
				}
				else
				{
					return new Vector3[]
					{
						Vector3.zero
					};
				}
			}

			public UnitActor GetTimelintUnitActor()
			{
				return timelineUnitActor;
			}

			public List<UnitActor> GetTimelineTargetUnitActors()
			{
				if (worldController.CombatController.HasPowerResultsToProcess())
				{
					return worldController.CombatController.GetPowerResultTargetUnitActors(
						this.timelineUnitActor);
				}
				else
				{
					return null;
				}
			}

			public void MoveTimelineUnitTo(Vector3 position)
			{
				timelineUnitActor.CachedTransform.localPosition = position;
			}

			public void MoveTargetsTo(List<UnitActor> unitActors,
				List<Vector3> startPositions, List<Vector3> endPositions,
				AnimationCurve easing, float factor)
			{
				for (int i = 0, l = unitActors.Count; i < l; i++)
				{
					MoveTargetTo(unitActors[i], Vector3.Lerp(
						startPositions[i], endPositions[i], easing.Evaluate(factor)));
				}
			}

			public void MoveTargetTo(UnitActor unitActor, Vector3 position)
			{
				unitActor.CachedTransform.localPosition = position;
			}

			public void MoveTimelineUnitTowards(Vector3 position, float t)
			{
				timelineUnitActor.CachedTransform.localPosition =
					Vector3.Lerp(timelineUnitActor.CachedTransform.localPosition, position, t);
			}

			/// <summary>
			/// Returns -1 when the actor's container has a positive Y rotation component, otherwise
			/// 1.
			/// </summary>
			public float GetTimelineUnitDirection()
			{
				if (timelineUnitActor.CachedTransform.parent.localRotation.y > 0f)
				{
					return -1f;
				}
				else
				{
					return 1f;
				}
			}

			/// <summary>
			/// The sprite is parented to the actor when attached to the source, otherwise to the
			/// actor's container. A valid target index overrides both with the target actor. After
			/// local placement it moves 0.15 toward the camera in world z. It uses sorting offset
			/// 500, the same offset Initialize gives the timeline unit. It is registered in the
			/// sorter and the ID map so clean-up can find it.
			/// </summary>
			public EffectSprite CreateEffectSprite(Vector3 position, Vector3 scale,
				Vector3 rotation, bool flipHorizontal, CombatAnimations.EffectSpriteAnimationBehaviour.RenderMode renderMode,
				bool attachToSource, bool attachToTarget, int targetIndex)
			{
				string newID = "EffectSprite_" + System.Guid.NewGuid();
				GameObject sourceObject = attachToSource ? timelineUnitActor.gameObject : timelineUnitActor.CachedTransform.parent.gameObject;
				if (attachToTarget)
				{
					var targetUnitActors = GetTimelineTargetUnitActors();
					if (targetUnitActors != null && targetUnitActors.Count > targetIndex) sourceObject = targetUnitActors[targetIndex].gameObject;
				}
				EffectSprite newEffectSprite = Tools.AddChild<EffectSprite>(sourceObject, worldController.effectSpritePrefab, newID);
				newEffectSprite.ID = newID;

				// move the z over -0.15 to render in front of the unit
				newEffectSprite.transform.localPosition = position;
				newEffectSprite.transform.position += new Vector3(0f, 0f, -0.15f);

				newEffectSprite.transform.localScale = scale;
				newEffectSprite.transform.localRotation = Quaternion.Euler(rotation);

				if (flipHorizontal)
				{
					newEffectSprite.transform.localRotation *= Quaternion.Euler(0f, 180f, 0f);
				}

				newEffectSprite.SetSortingOffset(500);

				Material mat = null;
				switch (renderMode)
				{
					case CombatAnimations.EffectSpriteAnimationBehaviour.RenderMode.Normal:
						mat = newEffectSprite.normalMaterial;
						break;

					case CombatAnimations.EffectSpriteAnimationBehaviour.RenderMode.NoClipping:
						mat = newEffectSprite.noClippingMaterial;
						break;

					case CombatAnimations.EffectSpriteAnimationBehaviour.RenderMode.Unlit:
						mat = newEffectSprite.unlitMaterial;
						break;
				}

				newEffectSprite.SetMaterial(mat);

				worldController.effectSpriteSorter.AddSprite(newEffectSprite);

				timelineEffectSprites[newEffectSprite.ID] = newEffectSprite;

				return newEffectSprite;
			}

			public void MoveEffectSprite(EffectSprite effectSprite, Vector3 position)
			{
				string effectSpriteID = effectSprite.ID;

				if (timelineEffectSprites.ContainsKey(effectSpriteID))
				{
					timelineEffectSprites[effectSpriteID].transform.localPosition = position;
				}
			}

			public void DestroyEffectSprite(EffectSprite effectSprite)
			{
				string effectSpriteID = effectSprite.ID;

				if (timelineEffectSprites.ContainsKey(effectSpriteID))
				{
					worldController.effectSpriteSorter.RemoveSprite(
						timelineEffectSprites[effectSpriteID]);

					Tools.SafeDestroy(timelineEffectSprites[effectSpriteID].gameObject);
					timelineEffectSprites.Remove(effectSpriteID);
				}
			}

			/// <summary>
			/// The GUID-based name doubles as the lookup key for the move and destroy methods. When
			/// the source's container is rotated about Y and the prefab asks for it, X scale is
			/// negated and the system is turned 180°; flipHorizontal turns another 180°. Zero adds
			/// -10° about X and MatchGround adds -20°.
			/// </summary>
			public ParticleSystem CreateParticleSystem(GameObject particleSystem, Vector3 position,
				CombatAnimations.ParticleSystemAnimationBehaviour.XRotationType xRotationType,
				bool enemySourceUsesNegativeXScale, bool flipHorizontal,
				bool attachToSource, bool attachToTarget, int targetIndex)
			{
				string newID = "ParticleSystem_" + System.Guid.NewGuid();
				GameObject sourceObject = attachToSource ? timelineUnitActor.gameObject : timelineUnitActor.CachedTransform.parent.gameObject;
				if (attachToTarget)
				{
					var targetUnitActors = GetTimelineTargetUnitActors();
					if (targetUnitActors != null && targetUnitActors.Count > targetIndex) sourceObject = targetUnitActors[targetIndex].gameObject;
				}
				bool isNegative = (timelineUnitActor.CachedTransform.parent.localRotation.y != 0f);
				ParticleSystem newParticleSystem = Tools.AddChild<ParticleSystem>(sourceObject, particleSystem, newID, false);

				newParticleSystem.transform.localPosition = position;
				newParticleSystem.transform.position += new Vector3(0f, 0f, -0.15f);

				// We want to flip the scale only if the system has said it wants to
				Vector3 scale = particleSystem.transform.localScale;
				newParticleSystem.transform.localScale = enemySourceUsesNegativeXScale && isNegative
					? new Vector3(-scale.x, scale.y, scale.z)
					: scale;

				newParticleSystem.transform.localRotation = particleSystem.transform.localRotation;

				// We want to start off facing backwards if we'll need a flip for this turn
				if (enemySourceUsesNegativeXScale && isNegative)
				{
					newParticleSystem.transform.localRotation *= Quaternion.Euler(0f, 180f, 0f);
				}

				// Flip it after if need be
				if (flipHorizontal)
				{
					newParticleSystem.transform.localRotation *= Quaternion.Euler(0f, 180f, 0f);
				}

				switch (xRotationType)
				{
					case CombatAnimations.ParticleSystemAnimationBehaviour.XRotationType.Zero:
						newParticleSystem.transform.localRotation *= Quaternion.Euler(-10f, 0f, 0f);
						break;

					case CombatAnimations.ParticleSystemAnimationBehaviour.XRotationType.MatchGround:
						newParticleSystem.transform.localRotation *= Quaternion.Euler(-10f, 0f, 0f);
						newParticleSystem.transform.localRotation *= Quaternion.Euler(-10f, 0f, 0f);
						break;
				}
				
				timelineParticleSystems[newID] = newParticleSystem;

				return newParticleSystem;
			}

			public void MoveParticleSystem(ParticleSystem particleSystem, Vector3 position)
			{
				string particleSystemID = particleSystem.gameObject.name;

				if (timelineParticleSystems.ContainsKey(particleSystemID))
				{
					timelineParticleSystems[particleSystemID].transform.localPosition = position;
				}
			}

			/// <summary>
			/// Not destroyed at once: a helper component destroys it once emission stops and
			/// particles finish. It is dropped from tracking so a later clean-up does not cut it
			/// short.
			/// </summary>
			public void DestroyParticleSystem(ParticleSystem particleSystem, float stopEmissionAfterTime)
			{
				string particleSystemID = particleSystem.gameObject.name;

				if (timelineParticleSystems.ContainsKey(particleSystemID))
				{
					// destroy once the particle system has completed
					timelineParticleSystems[particleSystemID].gameObject.AddComponent<DestroyGameObjectAfterTime>()
								.DestroyOnParticleSystemComplete(particleSystem, stopEmissionAfterTime);

					timelineParticleSystems.Remove(particleSystemID);
				}
			}

			/// <summary>
			/// A missing template falls back to the audio controller's combat default, and null is
			/// returned when neither exists. The instance's name is set to its ID for later
			/// lookups.
			/// </summary>
			public AudioSource CreateAudioSource(AudioSource audioSourceTemplate, Vector3 position,
				bool attachToSource, bool attachToTarget, int targetIndex)
			{
				if (audioSourceTemplate == null)
				{
					audioSourceTemplate = worldController?.AudioController?.CombatDefaultAudioSourceTemplate;
				}

				if (audioSourceTemplate == null)
				{
					return null;
				}

				string newID = "Audio_" + System.Guid.NewGuid();
				Transform sourceTransform = attachToSource ? timelineUnitActor.CachedTransform : timelineUnitActor.CachedTransform.parent;
				if (attachToTarget)
				{
					var targetUnitActors = GetTimelineTargetUnitActors();
					if (targetUnitActors != null && targetUnitActors.Count > targetIndex) sourceTransform = targetUnitActors[targetIndex].CachedTransform;
				}
				AudioSource newAudioSource = Instantiate(audioSourceTemplate, sourceTransform);
				newAudioSource.name = newID;

				newAudioSource.transform.localPosition = position;
				newAudioSource.transform.position += new Vector3(0f, 0f, -0.15f);

				timelineAudioSources[newID] = newAudioSource;

				return newAudioSource;
			}

			public void MoveAudioSource(AudioSource audioSource, Vector3 position)
			{
				string audioSourceID = audioSource.gameObject.name;

				if (timelineAudioSources.ContainsKey(audioSourceID))
				{
					timelineAudioSources[audioSourceID].transform.localPosition = position;
				}
			}

			/// <summary>
			/// Hands destruction to a helper that waits for playback to finish, with the given stop
			/// time and fade curve. It is untracked immediately.
			/// </summary>
			public void DestroyAudioSource(AudioSource audioSource, float stopAudioAfterTime,
				AnimationCurve fadeOutCurve)
			{
				string audioSourceID = audioSource.gameObject.name;

				if (timelineAudioSources.ContainsKey(audioSourceID))
				{
					// destroy once the audio source has finished playing
					timelineAudioSources[audioSourceID].gameObject.AddComponent<DestroyGameObjectAfterTime>()
								.DestroyOnAudioSourcePlayingComplete(audioSource, stopAudioAfterTime, fadeOutCurve);

					timelineAudioSources.Remove(audioSourceID);
				}
			}

			public Light CreateLight(GameObject light, Vector3 position, Vector3 scale,
				Quaternion rotation, bool attachToSource, bool attachToTarget, int targetIndex)
			{
				string newID = "Light_" + System.Guid.NewGuid();
				GameObject sourceObject = attachToSource ? timelineUnitActor.gameObject : timelineUnitActor.CachedTransform.parent.gameObject;
				if (attachToTarget)
				{
					var targetUnitActors = GetTimelineTargetUnitActors();
					if (targetUnitActors != null && targetUnitActors.Count > targetIndex) sourceObject = targetUnitActors[targetIndex].gameObject;
				}
				var newLight = Tools.AddChild<Light>(sourceObject, light, newID, false);

				// move the z over -0.15 to render in front of the unit
				newLight.transform.localPosition = position;
				newLight.transform.position += new Vector3(0f, 0f, -0.15f);

				newLight.transform.localRotation = rotation;
				
				timelineLights[newID] = newLight;

				return newLight;
			}

			public void MoveLight(Light light, Vector3 position)
			{
				string lightID = light.gameObject.name;

				if (timelineLights.ContainsKey(lightID))
				{
					timelineLights[lightID].transform.localPosition = position;
				}
			}

			public void SetLightIntensity(Light light, float intensity)
			{
				string lightID = light.gameObject.name;

				if (timelineLights.ContainsKey(lightID))
				{
					timelineLights[lightID].intensity = intensity;
				}
			}

			public void DestroyLight(Light light)
			{
				string lightID = light.gameObject.name;

				if (timelineLights.ContainsKey(lightID))
				{
					Tools.SafeDestroy(timelineLights[lightID].gameObject);
					timelineLights.Remove(lightID);
				}
			}

			/// <summary>
			/// Volumes are always parented to the timeline unit's container at its local origin,
			/// using the shared template with the given profile and priority.
			/// </summary>
			public PostProcessVolume CreatePostProcessVolume(PostProcessProfile postProcessProfile, int priority)
			{
				string newID = "PPVolume_" + System.Guid.NewGuid();
				var newPostProcessVolume = Tools.AddChild<PostProcessVolume>(timelineUnitActor.CachedTransform.parent.gameObject,
					worldController.combatAnimationPPVolumeTemplate, newID, false);

				newPostProcessVolume.transform.localPosition = Vector3.zero;
				newPostProcessVolume.profile = postProcessProfile;
				newPostProcessVolume.priority = priority;

				timelinePostProcessVolumes[newID] = newPostProcessVolume;

				return newPostProcessVolume;
			}

			public void DestroyPostProcessVolume(PostProcessVolume volume)
			{
				string volumeID = volume.gameObject.name;

				if (timelinePostProcessVolumes.ContainsKey(volumeID))
				{
					Tools.SafeDestroy(timelinePostProcessVolumes[volumeID].gameObject);
					timelinePostProcessVolumes.Remove(volumeID);
				}
			}

			/// <summary>
			/// The copy's amplitude is scaled by the player's screen-shake setting: gain 2 with
			/// multiplier 0.5 becomes 1.
			/// </summary>
			public CinemachineImpulseSource CreateShakeImpulse(CinemachineImpulseSource source)
			{
				if (source == null)
				{
					return null;
				}

				string newID = "ShakeImpulse_" + System.Guid.NewGuid();
				var newImpulseSource = Tools.AddChild<CinemachineImpulseSource>(timelineUnitActor.CachedTransform.parent.gameObject,
					source.gameObject, newID, false);

				newImpulseSource.transform.localPosition = Vector3.zero;
				newImpulseSource.m_ImpulseDefinition.m_AmplitudeGain *= PlayerProfile.GetScreenShakeMultiplier();

				timelineImpulseSources[newID] = newImpulseSource;

				return newImpulseSource;
			}

			public void DestroyShakeImpulse(CinemachineImpulseSource source)
			{
				string volumeID = source.gameObject.name;

				if (timelineImpulseSources.ContainsKey(volumeID))
				{
					Tools.SafeDestroy(timelineImpulseSources[volumeID].gameObject);
					timelineImpulseSources.Remove(volumeID);
				}
			}

			/// <summary>
			/// Shake vectors accumulate across calls until ResetCameraShakeVectors zeroes them.
			/// </summary>
			public void ApplyFrontCameraShakeVector(Vector3 vector)
			{
				worldController.frontCameraShakeVector += vector;
			}

			public void ApplyBackCameraShakeVector(Vector3 vector)
			{
				worldController.backCameraShakeVector += vector;
			}

			public void ResetCameraShakeVectors()
			{
				if (worldController == null) return;

				worldController.ResetWorldCameraShaking();
				worldController.backCameraShakeVector = Vector3.zero;
				worldController.frontCameraShakeVector = Vector3.zero;
			}

			public float GetTimeScale()
			{
				return worldController.CombatPowerTimeScale;
			}

			/// <summary>
			/// Clamps to 0.1–10, so a request of 20 sets 10 and 0 sets 0.1.
			/// </summary>
			public void SetTimeScale(float timeScale)
			{
				if (worldController == null) return;

				// a suppressed partner animation does not
				// change the shared world state
				if (isPartner && suppress) return;

				worldController.CombatPowerTimeScale = MathExtensions.Clamp(timeScale, 0.1f, 10f);
			}

			public void ResetTimeScale()
			{
				if (worldController == null) return;
				if (isPartner && suppress) return;
				// see the comment in SetTimeScale
				// for why we are suppressing it

				worldController.CombatPowerTimeScale = 1f;
			}

			public Color GetScreenOverlay()
			{
				if (worldController == null) return new Color();

				return worldController.overlay.color;
			}

			public void SetScreenOverlay(Color color)
			{
				if (worldController == null) return;

				if (isPartner && suppress) return;
				// see the comment in SetTimeScale
				// for why we are suppressing it

				worldController.overlay.color = color;
			}

			public void ResetScreenOverlay()
			{
				if (worldController == null) return;

				if (isPartner && suppress) return;
				// see the comment in SetTimeScale
				// for why we are suppressing it

				worldController.overlay.color = Color.clear;
			}

			public Vector3 GetCameraFocalPoint()
			{
				return worldController.GetCameraFocalPoint();
			}

			public void SetCameraFocalPoint(Vector3 vector)
			{
				if (worldController == null) return;

				if (isPartner && suppress) return;
				// see the comment in SetTimeScale
				// for why we are suppressing it

				worldController.SetCameraFocalPoint(vector);
			}

			public void EnableCameraSmoothing(bool doEnable)
			{
				if (worldController == null) return;

				worldController.UseCameraSmoothing = doEnable;
			}

			public void EnableCameraRotationSmoothing(bool doEnable)
			{
				if (worldController == null) return;

				worldController.UseCameraRotationSmoothing = doEnable;
			}

			/// <summary>
			/// Converts the visual center offset from the container's space to world space, adds it
			/// to the actor's world position, and expresses the result in the focal point's parent
			/// space, which SetCameraFocalPoint expects.
			/// </summary>
			public Vector3 GetTimelineUnitFocalPoint()
			{
				// focus on the center of the timeline unit

				Vector3 offsetVector = this.timelineUnitActor.CachedTransform.parent.TransformVector(
					this.timelineUnitActor.VisualCenterOffset);
				Vector3 worldPosition = this.timelineUnitActor.CachedTransform.position + offsetVector;

				return worldController.cameraFocalPoint.parent.InverseTransformPoint(worldPosition);
			}

			/// <summary>
			/// Averages the centered target positions, converts the average through the actor's
			/// container to world space, then into focal-point space. Targets at (0,0,0) and
			/// (2,0,0) give (1,0,0) before conversion.
			/// </summary>
			public Vector3 GetTimelineTargetFocalPoint()
			{
				Vector3 aggregateUnitPosition = Vector3.zero;
				IList<Vector3> unitPositions = GetTimelineTargetPosition(true); // fetched every call, as target positions may change between frames
				
				for (int j = 0, k = unitPositions.Count; j < k; j++)
				{
					aggregateUnitPosition += unitPositions[j];
				}

				aggregateUnitPosition /= unitPositions.Count;

				Vector3 worldPosition = timelineUnitActor.CachedTransform.parent.TransformPoint(aggregateUnitPosition);

				return worldController.cameraFocalPoint.parent.InverseTransformPoint(worldPosition);
			}

			public void ResetCameraFocalPoint()
			{
				if (worldController == null) return;

				if (isPartner && suppress) return;
				// see the comment in SetTimeScale
				// for why we are suppressing it

				worldController.ResetCameraFocalPoint();
			}

			public Vector3 GetCameraRotation()
			{
				return worldController.cameraRotationVector;
			}

			public void SetCameraRotation(Vector3 vector)
			{
				if (worldController == null) return;

				worldController.cameraRotationVector = vector;
			}

			public void ResetCameraRotation()
			{
				if (worldController == null) return;

				worldController.cameraRotationVector = Vector3.zero;
			}

			/// <summary>
			/// A combo is started through a coroutine on the controller, since this object is not a
			/// MonoBehaviour and cannot run coroutines itself.
			/// </summary>
			public void Play(float offset)
			{
				if (partnerAnimation != null)
				{
					worldController.StartCoroutine(ComboPlay(offset));
					return;
				}
				playableDirector.Play();
			}

			/// <summary>
			/// A positive offset starts the partner first, unsuppressed so it drives world state,
			/// for offset seconds before the main timeline starts. Otherwise the main timeline
			/// starts first and the partner, still suppressed, follows -offset seconds later: -0.5
			/// delays it by 0.5 s. Both get ghosting.
			/// </summary>
			private IEnumerator ComboPlay(float offset)
			{
				if (offset > 0f)
				{
					// the partner starts first and drives the world state
					// until this animation takes over
					partnerAnimation.suppress = false;
					partnerAnimation.Play(0f);
					partnerAnimation.timelineUnitActor.GhostingEnabled = true;
					yield return Tools.GetPooledWaitForSeconds(offset);
					partnerAnimation.suppress = true;

					// reset the visual attributes of the partner as well
					partnerAnimation.ResetTimeScale();
					partnerAnimation.ResetScreenOverlay();
					partnerAnimation.ResetCameraFocalPoint();

					playableDirector.Play();
					timelineUnitActor.GhostingEnabled = true;
				}
				else
				{
					playableDirector.Play();
					timelineUnitActor.GhostingEnabled = true;
					yield return Tools.GetPooledWaitForSeconds(-offset);
					partnerAnimation.Play(0f);
					partnerAnimation.timelineUnitActor.GhostingEnabled = true;
				}
			}

			/// <summary>
			/// Playing while the director has an asset and its time is below the duration, or while
			/// the partner is still playing.
			/// </summary>
			public bool IsPlaying()
			{
				if (playableDirector.playableAsset != null &&
					playableDirector.time < playableDirector.duration)
				{
					return true;
				}

				if (partnerAnimation != null &&
					partnerAnimation.IsPlaying())
				{
					return true;
				}

				return false;
			}

			private float savedTimeScale;
			private Color savedScreenOverlay;
			private Vector2 savedCameraFocalPoint;

			/// <summary>
			/// Captures time scale, overlay and focal point for LoadWorldState, which applies them
			/// through the setters and so honours partner suppression.
			/// </summary>
			public void SaveWorldState()
            {
				savedTimeScale = GetTimeScale();
				savedScreenOverlay = GetScreenOverlay();
				savedCameraFocalPoint = GetCameraFocalPoint();
            }

			public void LoadWorldState()
            {
				SetTimeScale(savedTimeScale);
				SetScreenOverlay(savedScreenOverlay);
				SetCameraFocalPoint(savedCameraFocalPoint);
            }

			public void Pause()
			{
				playableDirector.Pause();

				if (partnerAnimation != null)
				{
					partnerAnimation.Pause();
				}
			}

			public void Resume()
			{
				playableDirector.Resume();

				if (partnerAnimation != null)
				{
					partnerAnimation.Resume();
				}
			}

			/// <summary>
			/// Unbinds the tracks of this timeline and its partner but keeps the directors; CleanUp
			/// releases them.
			/// </summary>
			public void Stop()
			{
				DisconnectPowerAnimation(playableDirector);

				if (partnerAnimation != null)
				{
					partnerAnimation.Stop();
				}
			}

			/// <summary>
			/// Destroys everything spawned, restores the unit's ghosting, sorting and flip,
			/// optionally returns it to idle, and resets the shared world state. It then unbinds
			/// and returns the director to the pool, and cleans up the partner the same way.
			/// </summary>
			public void CleanUp(bool returnToIdle = true)
			{
				// visual stuff
				DestroyAllEffectSprites();
				DestroyAllParticleSystems();
				DestroyAllAudioSources();
				DestroyAllLights();
				DestroyAllPostProcessVolumes();
				DestroyAllImpulseSources();

				// back to default
				timelineUnitActor.GhostingEnabled = false;
				timelineUnitActor.SetSortingOffset(0);
				timelineUnitActor.SetFlipped(false);

				if (returnToIdle)
				{
					ReturnTimelineToIdle();
				}

				// global states
				ResetTimeScale();
				ResetScreenOverlay();
				ResetCameraRotation();
				ResetCameraShakeVectors();

				DisconnectPowerAnimation(playableDirector);
				worldController.ReleasePlayableDirector(playableDirector);

				if (partnerAnimation != null)
				{
					partnerAnimation.CleanUp();
				}
			}

			/// <summary>
			/// Like CleanUp but keeps the director, rewinds it to time 0, and leaves the unit's
			/// visual state unchanged.
			/// </summary>
			public void Reset()
			{
				DestroyAllEffectSprites();
				DestroyAllAudioSources();
				DestroyAllParticleSystems();
				DestroyAllLights();
				DestroyAllPostProcessVolumes();
				DestroyAllImpulseSources();

				if (playableDirector != null)
				{
					DisconnectPowerAnimation(playableDirector);
				}

				if (playableDirector != null)
				{
					playableDirector.time = 0d;
				}

				ResetTimeScale();
				ResetScreenOverlay();
				ResetCameraFocalPoint();
				ResetCameraRotation();
				ResetCameraShakeVectors();

				if (partnerAnimation != null)
				{
					partnerAnimation.Reset();
				}
			}

			/// <summary>
			/// Each instance gets its own director and tracking maps. The timeline unit's sorting
			/// offset is raised to 500 until CleanUp restores 0.
			/// </summary>
			private void Initialize(WorldController worldController, UnitActor unitActor,
				TimelineAsset powerAnimation, bool isPartner, bool isAuxiliary)
			{
				// General setup
				this.worldController = worldController;
				this.isPartner = isPartner;
				this.isAuxiliary = isAuxiliary;
				this.suppress = isPartner;

				playableDirector = worldController.ObtainPlayableDirector();

				timelineUnitActor = unitActor;

				timelineEffectSprites = new Dictionary<string, EffectSprite>();
				timelineParticleSystems = new Dictionary<string, ParticleSystem>();
				timelineAudioSources = new Dictionary<string, AudioSource>();
				timelineLights = new Dictionary<string, Light>();
				timelinePostProcessVolumes = new Dictionary<string, PostProcessVolume>();
				timelineImpulseSources = new Dictionary<string, CinemachineImpulseSource>();

				timelineUnitActor.SetSortingOffset(500);

				ConnectPowerAnimation(playableDirector, powerAnimation);
			}

			/// <summary>
			/// Clears any previous bindings first. With no director or timeline it leaves nothing
			/// bound. Otherwise every output of every track is bound to this object.
			/// </summary>
			private void ConnectPowerAnimation(PlayableDirector playableDirector, TimelineAsset powerAnimation)
			{
				DisconnectPowerAnimation(playableDirector);

				if (playableDirector == null || powerAnimation == null)
				{
					return;
				}

				playableDirector.playableAsset = powerAnimation;

				for (int i = 0, count = powerAnimation.outputTrackCount; i < count; ++i)
				{
					var trackOutputs = powerAnimation.GetOutputTrack(i).outputs;
					foreach (var pb in trackOutputs)
					{
						playableDirector.SetGenericBinding(pb.sourceObject, this);
					}
				}
			}

			/// <summary>
			/// Clears the binding of every output of the timeline currently assigned to the
			/// director.
			/// </summary>
			private void DisconnectPowerAnimation(PlayableDirector playableDirector)
			{
				if (playableDirector == null)
				{
					return;
				}

				TimelineAsset timeline = playableDirector.playableAsset as TimelineAsset;
				if (timeline != null)
				{
					for (int i = 0, count = timeline.outputTrackCount; i < count; ++i)
					{
						var trackOutputs = timeline.GetOutputTrack(i).outputs;
						foreach (var pb in trackOutputs)
						{
							playableDirector.ClearGenericBinding(pb.sourceObject);
						}
					}
				}
			}

			/// <summary>
			/// Keys are copied first so the dictionary is not enumerated while its entries are
			/// being destroyed; the other DestroyAll methods follow the same pattern.
			/// </summary>
			private void DestroyAllEffectSprites()
			{
				if (timelineEffectSprites == null)
				{
					return;
				}

				List<string> keys = new List<string>(timelineEffectSprites.Keys);

				for (int i = 0, count = keys.Count; i < count; ++i)
				{
					worldController.effectSpriteSorter.RemoveSprite(
						timelineEffectSprites[keys[i]]);

					Tools.SafeDestroy(timelineEffectSprites[keys[i]].gameObject);
				}

				timelineEffectSprites.Clear();
			}

			private void DestroyAllParticleSystems()
			{
				if (timelineParticleSystems == null)
				{
					return;
				}

				List<string> keys = new List<string>(timelineParticleSystems.Keys);

				for (int i = 0, count = keys.Count; i < count; ++i)
				{
					Tools.SafeDestroy(timelineParticleSystems[keys[i]].gameObject);
				}

				timelineParticleSystems.Clear();
			}

			private void DestroyAllAudioSources()
			{
				if (timelineAudioSources == null)
				{
					return;
				}

				List<string> keys = new List<string>(timelineAudioSources.Keys);

				for (int i = 0, count = keys.Count; i < count; ++i)
				{
					Tools.SafeDestroy(timelineAudioSources[keys[i]].gameObject);
				}

				timelineAudioSources.Clear();
			}

			private void DestroyAllLights()
			{
				if (timelineLights == null)
				{
					return;
				}

				List<string> keys = new List<string>(timelineLights.Keys);

				for (int i = 0, count = keys.Count; i < count; ++i)
				{
					Tools.SafeDestroy(timelineLights[keys[i]].gameObject);
				}

				timelineLights.Clear();
			}

			private void DestroyAllPostProcessVolumes()
			{
				if (timelinePostProcessVolumes == null)
				{
					return;
				}

				List<string> keys = new List<string>(timelinePostProcessVolumes.Keys);

				for (int i = 0, count = keys.Count; i < count; ++i)
				{
					Tools.SafeDestroy(timelinePostProcessVolumes[keys[i]].gameObject);
				}

				timelinePostProcessVolumes.Clear();
			}

			private void DestroyAllImpulseSources()
			{
				if (timelineImpulseSources == null)
				{
					return;
				}

				List<string> keys = new List<string>(timelineImpulseSources.Keys);

				for (int i = 0, count = keys.Count; i < count; ++i)
				{
					Tools.SafeDestroy(timelineImpulseSources[keys[i]].gameObject);
				}

				timelineImpulseSources.Clear();
			}

			/// <summary>
			/// Both default to empty handlers, so triggering before anyone subscribes does nothing.
			/// </summary>
			public Action<CombatController.PowerTriggerType, CombatController.PowerTriggerHitType> OnPowerResultTriggered =
				(a, b) => { };

			public Action<CombatController.PowerTriggerHitType> OnHitAnimationsTriggered =
				(a) => { };
		}
	}
}
