/*
 * Drives the map view. It holds scene references for the map, its actors, the world and screen UI,
 * the cameras and the adversary hierarchy, and exposes them to callers. Behaviour is handed to one
 * current MapState. The State setter runs OnExit on the old state and OnEnter on the new one, and
 * targetState exposes the incoming state only during that hand-off. Public Show, Hide, Open and
 * Close calls start coroutines only while the component is active. Map loading runs through a
 * tracked coroutine that StopLoadMap can cancel, and cancelling also undoes any Game.Waiting flag
 * that load set.
 */
using DG.Tweening;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.Graphics;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Timeline;


namespace Peltetix.SRRW.UI
{
	public partial class MapController : GameMonoBehaviour
	{
		#region Serialized Fields
		[Header("Map")]
		[SerializeField] private GraphicsScaler mapScaler;

		[SerializeField] private MapInputListener inputListener;
		[SerializeField] private Material defaultMaterial;
		[SerializeField] private Material noClippingMaterial;
		[SerializeField] private Material transparentMaterial;
		[SerializeField] private GameObject defaultMapLighting;
		[SerializeField] private PostProcessVolume daytimeVolume;
		[SerializeField] private PostProcessVolume nighttimeVolume;
		[SerializeField] private PostProcessLayer postProcessLayer;
		[SerializeField] private GameObject mapRoot;
		[SerializeField] private GameObject mapAssetContainer;
		[SerializeField] private GameObject mapActorContainer;
		[SerializeField] private PlayerMapActor playerMapActor;
		[SerializeField] private GameObject enemyMapActorPrefab;
		[SerializeField] private GameObject merchantActorPrefab;
		[SerializeField] private GameObject taskMapActorPrefab;
		[SerializeField] private GameObject doorMapActorPrefab;
		[SerializeField] private Transform cameraFocalPoint;

		[Header("Rebel Base")]
		[SerializeField] private PlayerMapActor rebelBaseMapActor;
		[SerializeField] private UnitAsset rebelBaseUnitAsset;
		[SerializeField] private DialoguePopup baseDialoguePopup;
		[SerializeField] private ObjectPool baseDialogueActorPool;
		[SerializeField] private GameObject rebelBaseAnimationDialogue;
		[SerializeField] private GameObject rebelBaseAnimationPurchaseAvailable;
		[SerializeField] private TimelineAsset rebelBaseIntroTimeline;

		[Header("World UI")]
		[SerializeField] private MapDoorInfoPanel doorInfoPanel;
		[SerializeField] private MapTaskInfoPanel taskInfoPanel;
		[SerializeField] private MapSquadInfoPanel squadInfoPanel;
		[SerializeField] private MapMerchantInfoPanel merchantInfoPanel;
		[SerializeField] private MapTaskBlockingPanelController taskBlockingPanelController;
		[SerializeField] private MapOperationEventPanelController operationEventPanelController;
		[SerializeField] private GameObject taskTriggerContainer;
		[SerializeField] private GameObject taskTriggerPrefab;
		[SerializeField] private MapSquadPreviewController squadPreviewController;
		[SerializeField] private MapBuildingPanel mapBuildingPanel;
		[SerializeField] private MapTraitTextController traitTextController;

		[Header("Screen UI")]
		[SerializeField] private GameObject mapScroller;
		[SerializeField] private PlayerResourcesPanel playerResourcePanel;
		[SerializeField] private MapWaitActionController waitActionController;
		[SerializeField] private PlayerSquadTraitsPanel playerSquadTraitsPanel;
		[SerializeField] private BossArrivalPanel bossArrivalPanel;
		[SerializeField] private RebelPowerPanel rebelPowerPanel;
		[SerializeField] private MapUINotificationPanel notificationPanel;
		[SerializeField] private MapMouseActionBar mapMouseActionBar;
		[SerializeField] private ButtonInfoBar buttonInfoBar;
		[SerializeField] private SquadPerkPurchasePanel squadPerkPurchasePanel;
		[SerializeField] private SquadPerkActivatePanel squadPerkActivatePanel;
		[SerializeField] private HeroPerkPurchasePanel heroPerkPurchasePanel;
		[SerializeField] private MetaPurchaseUnlockPanel metaPurchaseUnlockPanel;
		[SerializeField] private MetaPurchaseUnlockUnlockedPanel metaPurchaseUnlockUnlockedPanel;
		[SerializeField] private ArmoryPanel armoryPanel;
		[SerializeField] private SquadSelectView squadSelectView;
		[SerializeField] private MapSquadHUDController squadHUDController;
		[SerializeField] private RebelInfluencePanel rebelInfluencePanel;
		[SerializeField] private AnimatingPanel rebelInfluenceBlackoutPanel;
		[SerializeField] private RebelInfluenceRewardPopup rebelInfluenceRewardPopup;
		[SerializeField] private AdversaryHierarchyActivityLogPanel hierarchyActivityLogPanel;
		[SerializeField] private MapScreenTextPanel mapScreenTextPanel;
		[SerializeField] private EquipmentRewardPanelController merchantMultiChoicePanel;
		[SerializeField] private UnitLevelUpPanel unitLevelUpPanel;
		[SerializeField] private SimpleDialogPopup simpleDialogPopup;
		[SerializeField] private SimpleTextPopup simpleTextPopup;
		[SerializeField] private AudioClip enterInteractableAudio;
		[SerializeField] private MapMouseTarget mouseTargetIndicator;
		[SerializeField] private GameObject mouseHierarchyRaycastTarget;
		[SerializeField] private GameObject mouseClickedInteractableParticleSystem;
		[SerializeField] private AudioClip mouseMoveTargetSetAudio;
		[SerializeField] private AudioClip mouseMoveToInteractableAudio;

		[Header("Cameras")]
		[SerializeField] private MapCameraController terrainCamera;
		[SerializeField] private MapCameraController uiWorldCamera;

		[Header("Free Look")]
		[SerializeField] private MapInteractor freeLookInteractor;
		[SerializeField] private AnimatingPanel freeLookDisplay;
		[SerializeField] private FreeLookScreenSpaceUI freeLookUI;

		[Header("Particle Overlay")]
		[SerializeField] private GameObject particleOverlayContainer;
		/// <summary>
		/// Defaults to 10 when the inspector leaves it unchanged.
		/// </summary>
		[SerializeField] private float particleOverlayParallaxFactor = 10f;

		[Header("Cinematics")]
		[SerializeField] private MapCinematicsController cinematicsController;

		[Header("Adversary Hierarchy")]
		[SerializeField] private ObjectPool adversaryActorPool;
		[SerializeField] private SpriteAnimationAsset unrevealedAdversaryIdleAnimation;
		[SerializeField] private SpriteAnimationAsset unrevealedAdversaryTravelAnimation;
		[SerializeField] private TimelineAsset hierarchyImportantSpawnTimeline;
		[SerializeField] private TimelineAsset hierarchyUnimportantSpawnTimeline;
		[SerializeField] private TimelineAsset hierarchyImportantPreKillTimeline;
		[SerializeField] private TimelineAsset hierarchyImportantPostKillTimeline;
		[SerializeField] private TimelineAsset hierarchyUnimportantKillTimeline;
		[SerializeField] private TimelineAsset hierarchyImportantPromoteTimeline;
		[SerializeField] private TimelineAsset hierarchyUnimportantPromoteTimeline;
		[SerializeField] private TimelineAsset hierarchyRevealTimeline;
		[SerializeField] private TimelineAsset hierarchyChatterTimeline;
		[SerializeField] private MapInteractor hierarchyInteractor;
		[SerializeField] private AdversaryHierarchyRankInfoPanel hierarchyRankInfoPanel;
		[SerializeField] private AdversaryHierarchyChatterPopup hierarchyChatterPopup;
		[SerializeField] private AdversaryInfoPanel adversaryInfoPanel;
		#endregion

		#region Public Properties

		/// <summary>
		/// Set from the runtime type name of each state entered, e.g. "OpenedMapState". Assigning a
		/// null state leaves the previous name in place.
		/// </summary>
		public string CurrentStateName { get; private set; }

		public SRRWGame CurrentGame => Game;

		public Material DefaultMaterial => defaultMaterial;
		public Material NoClippingMaterial => noClippingMaterial;
		public Material TransparentMaterial => transparentMaterial;
		public MapInputListener InputListener { get => inputListener; }
		public MapCameraController TerrainCamera => terrainCamera;

		public PlayerResourcesPanel PlayerResourcePanel => playerResourcePanel;

		/// <summary>
		/// Both flags read false when there is no current state, so callers can query them before
		/// the first state is assigned.
		/// </summary>
		public bool IsOpen => State != null && State.IsOpen;
		public bool IsBusy => State != null && !State.IsIdle;
		/// <summary>
		/// Unlike IsOpen and IsBusy, this reads State directly, so a current state must exist
		/// before it is queried.
		/// </summary>
		public bool IsShowingAdversaryHierarchy => State.IsShowingAdversaryHierarchy;
		public bool IsShowingRebelBase => State is RebelBaseMapState;
		/// <summary>
		/// Outside a State assignment targetState is null, so none of the type tests match and this
		/// returns true. During a switch into OpenedMapState, for example, it returns false for the
		/// length of OnExit and OnEnter, so the map UI stays up.
		/// </summary>
		public bool DoHideMapUIDuringStateTransition => !(targetState is ClockMovingMapState || targetState is OpenedMapState || targetState is WaitActionState || targetState is GameMenuOpenedMapState);
		public bool IsShowingUI { get; private set; }
		public bool SkipClockMovingState { get; private set; }
		/// <summary>
		/// Compares squared 2D distance to avoid a square root. It is true only when that value
		/// lies strictly between 29 and 30, roughly 5.39 to 5.48 units. A camera exactly over the
		/// actor gives 0 and therefore false.
		/// </summary>
		public bool IsCameraOnPlayer
		{
			get
			{
				float sqrDist = (((Vector2)CurrentMapActor.Position) - terrainCamera.Position).sqrMagnitude;
				return sqrDist > 29f && sqrDist < 30f;
			}
		}

		public Map CurrentMap => currentMap;
		public MapComposition CurrentMapComposition => currentMapComposition;

		/// <summary>
		/// Inside the rebel base every caller of this property gets the base actor, so methods
		/// built on it follow whichever world is active.
		/// </summary>
		public PlayerMapActor CurrentMapActor => !Game.InRebelBase ? playerMapActor : rebelBaseMapActor;

		public MapInteractor CurrentMapInteractor
		{
			get
			{
				// The rebel base is checked first, so its interactor wins whatever state is
				// current.
				if (Game.InRebelBase)
				{
					return rebelBaseMapActor.Interactor;
				}

				// Only these three state types have an interactor. Any other state, or no state at
				// all, yields null.
				switch (state)
				{
					case OpenedMapState _:
						return playerMapActor.Interactor;
					case FreeLookMapState _:
						return freeLookInteractor;
					case AdversaryHierarchyState _:
						return hierarchyInteractor;
					default:
						return null;
				}
			}
		}

		public MapOperationEventPanelController OperationEventPanelController => operationEventPanelController;
		public MapTaskBlockingPanelController TaskBlockingPanelController => taskBlockingPanelController;
		public MapSquadHUDController SquadHUDController => squadHUDController;
		public GameObject RebelBaseAnimationDialogue => rebelBaseAnimationDialogue;
		public GameObject RebelBaseAnimationPurchaseAvailable => rebelBaseAnimationPurchaseAvailable;
		public MapScreenTextPanel MapScreenTextPanel => mapScreenTextPanel;
		#endregion

		public bool AutoTransitionToAdversaryState { get; set; }

		#region MapState Properties

		/// <summary>
		/// The setter publishes the new value in targetState before calling OnExit, so code running
		/// during the old state's exit or the new state's entry sees where the map is heading. The
		/// order is fixed: the old state exits before the new one enters. Assigning null runs the
		/// old OnExit and leaves the map with no state.
		/// </summary>
		private MapState State
		{
			get => state;
			set
			{
				targetState = value;

				state?.OnExit();
				state = value;
				if (state != null)
				{
					state.OnEnter();
					CurrentStateName = state.GetType().Name;
				}

				targetState = null;
			}
		}

		private Vector3 lastMouseTarget;
		private MapState state;
		private MapState targetState;
		private bool destroyed;
		#endregion

		#region Public Methods

		/// <summary>
		/// Unity cannot start a coroutine on an inactive object, so this and the other Show and
		/// Hide entry points do nothing while the component is disabled.
		/// </summary>
		public void Open()
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(OpenMap());
			}
		}

		public void Close()
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(CloseMap());
			}
		}

		public void ShowAdversaryHierarchy(bool idleOnComplete, bool closeOnComplete)
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(OpenAdversaryHierarchy(idleOnComplete, closeOnComplete));
			}
		}

		public void HideAdversaryHierarchy()
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(CloseAdversaryHierarchy());
			}
		}

		/// <summary>
		/// A coroutine for callers to yield on, so they resume only once the hierarchy has opened,
		/// closed and settled. It waits for the current state to go idle, pauses 0.5 seconds, then
		/// requests the hierarchy.
		/// </summary>
		public IEnumerator ShowHierarchyCascade(bool idleOnComplete = true, bool closeOnComplete = false)
		{
			while (IsBusy)
			{
				yield return null;
			}

			// Need to add a bit of a buffer to ensure we're done transitioning from the MAP UI to the scope. Slightly arbitrary. Stops the hierarchy from
			// opening up before the popups have been closed out.
			yield return Tools.GetPooledWaitForSeconds(0.5f);

			ShowAdversaryHierarchy(idleOnComplete, closeOnComplete);

			// again there's a frame delay to actually transition into the hierarchy
			while (!IsShowingAdversaryHierarchy)
			{
				yield return null;
			}

			// Finishing requires the hierarchy to be closed, the state to be idle, and both the
			// event director and the event controller to have nothing running.
			while (
				IsShowingAdversaryHierarchy || IsBusy
				|| Game.EventDirector.HasActiveEvent
				|| !EventController.IsIdle
			)
			{
				yield return null;
			}

			// and a slow delay when we're done to dwell on the state of the hierarchy
			yield return Tools.GetPooledWaitForSeconds(0.5f);
		}

		public void ShowHierarchyEvent(IReadOnlyList<IAdversaryHierarchyDelta> hierarchyEventData)
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(PlayHierarchyEvent(hierarchyEventData));
			}
		}
		public void ShowRebelBase()
		{
			if(isActiveAndEnabled)
            {
				StartCoroutine(OpenRebelBase());
			}
        }
		public void HideRebelBase()
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(CloseRebelBase());
			}
		}

		public void ShowPlayerActor()
		{
			CurrentMapActor.ToggleVisible(true);
		}

		public void HidePlayerActor()
		{
			CurrentMapActor.ToggleVisible(false);
		}

		public void EnterFreeLook()
		{
			if (!Game.IsInCombat() && isActiveAndEnabled)
			{
				StartCoroutine(DoEnterFreeLook());
			}
		}

		/// <summary>
		/// The preview is drawn from the area and the door only.
		/// </summary>
		public void ShowPlayerEntersAreaPreview(int timeCost, Map.MapArea playerArea, MapDoor enteringFromDoor = null)
		{
			squadPreviewController.ShowPlayerEntersAreaPreview(playerArea, enteringFromDoor);
		}

		public void ShowSquadMovementPreview(Squad squad, Squad.SquadMapTravelPath travelPath)
		{
			squadPreviewController.ShowSquadMovementPreview(squad, travelPath);
		}

		public void HidePreview(MapSquadPreviewController.PreviewType type)
		{
			squadPreviewController.Hide(type);
		}

		public void HideAllSquadMovementPreviews()
		{
			squadPreviewController.Hide();
		}

		public void TogglePlayerSquadTraits(bool toggle)
		{
			playerSquadTraitsPanel.SetVisible(false);
		}

		public void ToggleMouseActionBar(bool toggle)
		{
			// The bar shows only when it is requested and the input scheme is keyboard and mouse.
			// With a gamepad, a request to show it still hides it.
			mapMouseActionBar.SetVisible(toggle && inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse);
		}

		/// <summary>
		/// Always reads the regular map actor, never the rebel base one. In free look it returns
		/// the ghost's position instead of the actor's own.
		/// </summary>
		public Vector3 GetPlayerPosition()
		{
			if (!playerMapActor.IsFreeLookMode)
			{
				return playerMapActor.Position;
			}

			return playerMapActor.FreeLookGhostTransform.position;
		}

		public Vector3 GetPositionForSquad(Squad squad)
		{
			// Uses the dictionary indexer, so an unknown squad throws. GetEnemySquadActor is the
			// lookup that returns null instead.
			return enemySquadActors[squad].Position;
		}

		public Transform GetPlayerTransform()
		{
			if (!playerMapActor.IsFreeLookMode)
			{
				return playerMapActor.Transform;
			}

			return playerMapActor.FreeLookGhostTransform;
		}

		/// <summary>
		/// Does nothing unless the actor, a loaded composition and the player squad's area all
		/// exist. It then snaps the actor to the composition's spawn point for that area ID.
		/// </summary>
		public void PlacePlayerAtAreaSpawnPosition()
		{
			if (playerMapActor != null && currentMapComposition != null && Game?.PlayerSquad?.CurrentArea != null)
			{
				playerMapActor.Position = currentMapComposition.GetAreaSpawnPosition(Game.PlayerSquad.CurrentArea.ID);
			}
		}

		public Transform GetTransformForSquad(Squad squad)
		{
			return enemySquadActors[squad].Transform;
		}

		public SquadMapActor GetEnemySquadActor(Squad squad)
		{
			if (enemySquadActors.ContainsKey(squad))
			{
				return enemySquadActors[squad];
			}

			return null;
		}

		public TaskMapActor GetTaskActor(MapTask task)
		{
			if (taskMapActors.ContainsKey(task))
			{
				return taskMapActors[task];
			}

			return null;
		}

		/// <summary>
		/// Tags are split on commas without trimming, so "a, b" requires a tag named " b" with a
		/// leading space. A task qualifies only if it carries every requested tag.
		/// </summary>
		public TaskMapActor GetClosestTaskToPlayerWithTags(string tagsString)
		{
			var tags = new HashSet<string>(tagsString.Split(','));

			// Get doors in the player's area that lead /out/ of the area and into another area, and find their OTHER halves
			// so we check for tasks in all areas.
			var tasks = new List<MapTask>(Game.PlayerSquad.CurrentArea.GetAllTasksInArea(null));
			// Each door in the player's area is paired with its other half, so tasks in every
			// directly connected area are also candidates.
			foreach (var door in Game.PlayerSquad.CurrentArea.Doors)
			{
				var otherDoor = door.MapArea.Map.FindOtherDoor(door);
				tasks.AddRange(otherDoor.MapArea.GetAllTasksInArea(null));
			}

			var closestDistance = float.MaxValue;
			TaskMapActor closest = null;

			foreach (var task in tasks)
			{
				if (task.Tags.IsSupersetOf(tags))
				{
					var taskActor = GetTaskActor(task);
					
					// taskActor may be null if this is a task for a theater with a task spread but the task is currently unexposed 
					// due to the task spread.
					if(taskActor == null) continue;

					// Squared distances are enough for ranking. Because the comparison is strict,
					// the first task found wins a tie. If nothing qualifies, the method returns
					// null.
					var distance = (taskActor.Position - CurrentMapActor.Position).sqrMagnitude;
					if (closestDistance > distance)
					{
						closestDistance = distance;
						closest = taskActor;
					}
				}

				}

			return closest;
		}

		public void RefreshAllTaskVisibilities()
		{
			foreach (var kvp in taskMapActors)
			{
				kvp.Value.RefreshVisibility();
			}
		}

		/// <summary>
		/// Returns null for a null door or when no composition is loaded. Otherwise the door's area
		/// ID and reference ID must both exist in the composition, or the lookups throw.
		/// </summary>
		public Transform GetDoorTransform(MapDoor door)
		{
			if (door == null || currentMapComposition == null)
			{
				return null;
			}

			return currentMapComposition.GetArea(door.MapArea.ID).doorCollidersByReferenceID[door.ReferenceID].transform;
		}

		public void SetCameraFocalPoint(Vector3 position)
		{
			cameraFocalPoint.position = position;
		}

		public Vector3 GetCameraFocalPoint()
        {
			return cameraFocalPoint.position;
        }

		public void LookAtPlayer()
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(State.LookAtPlayer());
			}
		}

		/// <summary>
		/// Moves the focal point and refreshes the cameras in the same frame, whereas LookAtPlayer
		/// hands the move to the current state's coroutine.
		/// </summary>
		public void LookAtPlayerImmediately()
		{
			SetCameraFocalPoint(CurrentMapActor.Position);
			UpdateCameraPositions(false);
		}

		public void LookAtTask(MapTask task)
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(State.LookAtTask(task));
			}
		}

		/// <summary>
		/// A task with no actor, such as one that is not currently shown, leaves the camera where
		/// it is.
		/// </summary>
		public void LookAtTaskImmediately(MapTask task)
		{
			var actor = GetTaskActor(task);
			if (actor == null)
			{
				return;
			}

			SetCameraFocalPoint(actor.Position);
			UpdateCameraPositions(false);
		}

		public void LookAtSquad(Squad squad)
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(State.LookAtSquad(squad));
			}
		}

		/// <summary>
		/// Shake vectors accumulate: applying (1,0) and then (0,2) gives (1,2). The sum persists
		/// until ResetCameraShakeVector zeroes it.
		/// </summary>
		public void ApplyCameraShakeVector(Vector2 vector)
		{
			cameraShakeVector += vector;
		}

		public void ResetCameraShakeVector()
		{
			cameraShakeVector = Vector2.zero;
		}

		/// <summary>
		/// All four lighting calls do nothing when no lighting has been loaded. The transition
		/// coroutines then finish at once.
		/// </summary>
		public void SetToDaytime()
		{
			if (currentMapLighting != null)
			{
				currentMapLighting.SetToDaytime();
			}
		}

		public IEnumerator TransitionToDaytime()
		{
			if (currentMapLighting != null)
			{
				yield return currentMapLighting.TransitionToDaytime();
			}
		}

		public void SetToNighttime()
		{
			if (currentMapLighting != null)
			{
				currentMapLighting.SetToNighttime();
			}
		}

		public IEnumerator TransitionToNighttime()
		{
			if (currentMapLighting != null)
			{
				yield return currentMapLighting.TransitionToNighttime();
			}
		}

		/// <summary>
		/// Despite its name, this copies the saved profile setting onto the layer rather than
		/// flipping its current state.
		/// </summary>
		public void TogglePostProcessing()
		{
			if (postProcessLayer != null)
			{
				postProcessLayer.enabled = PlayerProfile.GetTogglePostProcessing();
			}
		}

		/// <summary>
		/// Audio starts after audioDelay. When stopAudioWithAnimation is set, the second wait is
		/// the animation length minus that delay, so the sound stops when the animation ends,
		/// measured from the animation's start. With 24 frames at 12 fps and a 0.5 second delay, it
		/// plays after 0.5 seconds and is stopped 1.5 seconds later.
		/// </summary>
		public IEnumerator PlayAudioForSpriteAnimation(SpriteAnimationAsset spriteAnimation)
		{
			if (spriteAnimation.audioClip == null)
			{
				yield break;
			}

			yield return Tools.GetPooledWaitForSeconds(spriteAnimation.audioDelay);

			var audioId = AudioController.Play(spriteAnimation.audioClip, spriteAnimation.audioVolume, false, AudioController.MixerGroup.UIDucking);
			if (spriteAnimation.stopAudioWithAnimation)
			{
				yield return Tools.GetPooledWaitForSeconds((spriteAnimation.frames.Count / spriteAnimation.fps) - spriteAnimation.audioDelay);

				// The clip may already have finished on its own, so it is stopped only if it is
				// still playing.
				if (AudioController.IsPlaying(audioId))
				{
					AudioController.Stop(audioId, 0f);
				}
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// The shared list is cleared and rebuilt on every call. Squad and merchant actors are
		/// always included, while doors and task points must pass their predicates.
		/// </summary>
		public IPlayerInteractable GetInteractableClosestToPosition(Vector3 position, Func<MapDoorCollider, bool> doorPredicate, Func<MapTaskPoint, bool> taskPointPredicate)
		{
			allMapInteractables.Clear();
			foreach (var actor in enemySquadActors.Values)
			{
				allMapInteractables.Add(actor);
			}

			foreach (var actor in merchantActors.Values)
			{
				allMapInteractables.Add(actor);
			}

			foreach (var area in currentMapComposition.areas)
			{
				foreach (var door in area.doorColliders)
				{
					if (doorPredicate(door))
					{
						allMapInteractables.Add(door);
					}
				}
				foreach (var task in area.taskPoints)
				{
					if (taskPointPredicate(task))
					{
						allMapInteractables.Add(task.collider);
					}
				}
			}

			IPlayerInteractable closest = null;
			var closestDistance = float.MaxValue;
			// Strict less-than keeps the earliest entry on ties. An empty candidate set returns
			// null.
			foreach (var interactable in allMapInteractables)
			{
				var distance = (interactable.ColliderPosition - position).sqrMagnitude;
				if (distance < closestDistance)
				{
					closest = interactable;
					closestDistance = distance;
				}
			}

			return closest;
		}

		/// <summary>
		/// Order decides the result. A moving mission clock wins even while events are pending.
		/// Otherwise any loading, waiting, event, cinematic or pending event, or not being on a
		/// mission, sends the map to the processing state. Only when all of these are clear does
		/// the map open for input.
		/// </summary>
		public void GoToAppropriateOpenedMapState(bool resetPlayerPosition = false)
		{
			if (Game.IsOnMission() && Game.ActiveMission.Clock.IsClockMoving)
			{
				State = new ClockMovingMapState(this);
			}
			else if (Game.IsLoading || Game.Waiting || Game.EventDirector.HasActiveEvent || Game.EventDirector.HasActiveCinematic || Game.EventDirector.HasPendingEvents || !Game.IsOnMission())
			{
				State = new ProcessingMapState(this);
			}
			else
			{
				State = new OpenedMapState(this, resetPlayerPosition);
			}
		}

		/// <summary>
		/// The scroller is deactivated whether the map is shown or hidden. The particle overlay is
		/// only switched on when showing, and only if the player squad has an area.
		/// </summary>
		public void ToggleMap(bool active)
		{
			mapRoot.SetActive(active);
			mapScroller.SetActive(false);
			terrainCamera.ToggleCamera(active);
			uiWorldCamera.ToggleCamera(active);
			squadPreviewController.Hide();
			if (active && Game.IsPlayerSquadSet() && Game.PlayerSquad.CurrentArea != null)
			{
				ToggleParticleOverlay(Game.PlayerSquad.CurrentArea, true);
			}
		}

		/// <summary>
		/// Cancels any tracked load first. The loader yields and then leaves the MapAsset in
		/// Current. The composition is instantiated under the asset container and scaled uniformly
		/// by 100. Only after its own Load finishes does this set up the overlay, lighting and
		/// world background.
		/// </summary>
		private IEnumerator LoadSceneMap(string name)
		{
			StopLoadMap();

			var loader = MapAssetLoader.Load(mapAssetContainer, name);
			yield return loader;
			var mapAsset = loader.Current as MapAsset;

			currentMapComposition = Tools.AddChild<MapComposition>(mapAssetContainer, mapAsset.mapComposition.gameObject, mapAsset.name, false);
			currentMapComposition.transform.localScale = new Vector3(100.0f, 100.0f, 100.0f);
			yield return currentMapComposition.Load();
			if (Game.IsPlayerSquadSet() && Game.PlayerSquad.CurrentArea != null)
			{
				ToggleParticleOverlay(Game.PlayerSquad.CurrentArea, true);
			}

			LoadMapLighting(mapAsset, true);

			WorldController.SetMapBackgroundAsset(currentMapComposition.backgroundLevelAsset);
		}

		/// <summary>
		/// Waits for any screen transition to end before loading. It then stores the coroutine
		/// handle so that a later StopLoadMap or LoadSceneMap can cancel it, and yields on it so
		/// the caller resumes when loading completes.
		/// </summary>
		private IEnumerator LoadMap(Map map)
		{
			StopLoadMap();

			while (GameController.ScreenTransitionController.TransitionInProgress)
			{
				yield return null;
			}

			loadMapCoroutine = StartCoroutine(LoadMapCoroutine(map));
			yield return loadMapCoroutine;
		}

		/// <summary>
		/// Clears Game.Waiting only when the cancelled load had set it, tracked by
		/// loadMapSetGameWaiting, so a wait raised elsewhere is left untouched.
		/// </summary>
		private void StopLoadMap()
		{
			if (loadMapCoroutine != null)
			{
				StopCoroutine(loadMapCoroutine);
				loadMapCoroutine = null;
				if (loadMapSetGameWaiting)
				{
					Game.Waiting = false;
					loadMapSetGameWaiting = false;
				}
			}
		}

		private Map currentMap;
		private MapComposition currentMapComposition;
		private MapLighting currentMapLighting;
		/// <summary>
		/// Running sum of shake offsets, changed only by ApplyCameraShakeVector and
		/// ResetCameraShakeVector.
		/// </summary>
		private Vector2 cameraShakeVector;
		private bool worldParallaxEnabled;
		private Vector3 worldPositionParallax = Vector3.zero;
		private bool didPlayerJustMoveThroughDoor;
		private bool skipCombatIntro;
		private bool skipCampingIntro;
		#endregion

		#region Coroutines

		protected Vector3 camCurrentVelocity;
		/// <summary>
		/// Handle for the in-flight map load, or null when none is running. StopLoadMap uses it to
		/// stop the load.
		/// </summary>
		private Coroutine loadMapCoroutine;
		/// <summary>
		/// True only while a tracked load is responsible for Game.Waiting being set.
		/// </summary>
		private bool loadMapSetGameWaiting;
		#endregion
	}
}
