/*
 * Drives two map controller states: a merchant multi-choice screen and the open, free-roaming map.
 * The merchant state's Script coroutine fills the merchant panel and then wires panel and
 * input-listener events to its handlers. OpenedMapState subscribes to game, event director,
 * interactor and controller events in OnEnter and detaches them in OnExit. Because those events
 * report only later changes, it then calls its own handlers for conditions already in place, such
 * as an active mission, loaded enemy squads, a running event or the interactable under the player.
 * Update and FixedUpdate handle the delayed respawn, enemy chasing and camera focus, and the
 * coroutine overrides apply map changes at once.
 */
using static Peltetix.SRRW.UI.ControllerSupport;
using Cinemachine;
using DG.Tweening;
using Peltetix;
using Peltetix.SRRW;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Peltetix.SRRW.UI
{
	public partial class MapController : GameMonoBehaviour
	{
		private partial class MapMerchantMultiChoiceState : MapController.MapState
		{
			/// <summary>
			/// Turns off UI input and zeroes the player actor's movement while the panel is filled,
			/// and turns UI input back on only after setup. The null-conditional call lets this run
			/// when there is no player map actor.
			/// </summary>
			private IEnumerator Script()
			{
				this.mapController.inputListener.IsUIActive = false;
				this.mapController.playerMapActor?.UpdateMovement(Vector2.zero);
				this.mapController.HideUI();
				this.mapController.playerResourcePanel.SetVisible(true);
				this.mapController.merchantMultiChoicePanel.EnableRewardOpeningAnimation(false);
				this.mapController.merchantMultiChoicePanel.SetVisible(true);
				// Hands the panel the shared input listener together with these five action names.
				this.mapController.merchantMultiChoicePanel.SetInputListener(this.mapController.inputListener, new string[]
				{
					"UIConfirm",
					"MerchantQuickEquip",
					"UIBack",
					"UIMenu",
					"ViewEquipmentEffects"
				});
				// Squad, merchant, active equipment and reference unit are all set before the two
				// Update calls below, so the cell and view refresh runs after all four values are
				// in place.
				this.mapController.merchantMultiChoicePanel.SetSquad(this.mapController.Game.PlayerSquad);
				this.mapController.merchantMultiChoicePanel.SetMerchant(this.merchant);
				this.mapController.merchantMultiChoicePanel.SetActiveEquipment(this.activeEquipment);
				this.mapController.merchantMultiChoicePanel.SetReferenceUnit(this.activeUnit);
				this.mapController.merchantMultiChoicePanel.UpdateEquipmentCells();
				this.mapController.merchantMultiChoicePanel.UpdateViewForActiveEquipment();
				// Applies the current input scheme by calling the handler directly, because the
				// OnInputSchemeChanged subscription further down only reports later changes.
				this.OnInputSchemeChanged(this.mapController.inputListener.CurrentInputScheme);
				this.mapController.GameController.ToggleMapInputListener(true);
				this.mapController.inputListener.IsUIActive = true;
				// Only gamepad-style schemes get a preselected default button; with keyboard and
				// mouse, no button is focused until the pointer picks one.
				if (this.mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					this.mapController.merchantMultiChoicePanel.ButtonGroup.NavigateToDefaultButton();
				}
				// From here on, panel buttons and listener actions route to this state's handlers,
				// so clicks and keys only act once the panel is fully populated.
				this.mapController.merchantMultiChoicePanel.CloseButton.OnSelected += new Action<NavigableButton, bool>(this.CloseButton_OnSelected);
				this.mapController.merchantMultiChoicePanel.EquipButton.OnSelected += new Action<NavigableButton, bool>(this.EquipButton_OnSelected);
				this.mapController.merchantMultiChoicePanel.ChibiSquadDisplay.OnUnitSelected += new Action<global::Peltetix.SRRW.Engine.Unit>(this.ChibiSquadDisplay_OnUnitSelected);
				this.mapController.merchantMultiChoicePanel.OnEquipmentCellHighlighted += new Action<EquipmentRewardPanelCellController>(this.EquipmentRewardPanel_OnEquipmentCellHighlighted);
				this.mapController.merchantMultiChoicePanel.OnButton1Selected += new Action(this.MerchantMultiChoicePanel_OnButton1Selected);
				this.mapController.merchantMultiChoicePanel.OnButton2Selected += new Action(this.MerchantMultiChoicePanel_OnButton2Selected);
				this.mapController.merchantMultiChoicePanel.ShowInventoryButton.OnSelected += new Action<NavigableButton, bool>(this.ShowInventoryButton_OnSelected);
				this.mapController.merchantMultiChoicePanel.OnViewEffectsButtonSelected += new Action(this.EquipmentRewardPanel_OnViewEffectsButtonSelected);
				this.mapController.inputListener.OnConfirm += new Action(this.OnConfirm);
				this.mapController.inputListener.OnBack += new Action(this.OnBack);
				this.mapController.inputListener.OnDirectionalInput += new Action<Vector2>(this.InputListener_OnDirectionalInput);
				this.mapController.inputListener.OnAltDirectionalInput += new Action<Vector2>(this.InputListener_OnAltDirectionalInput);
				this.mapController.inputListener.OnCycleNext += new Action(this.OnCycleNext);
				this.mapController.inputListener.OnCyclePrevious += new Action(this.OnCyclePrevious);
				this.mapController.inputListener.OnInputSchemeChanged += new Action<GameInputScheme>(this.OnInputSchemeChanged);
				this.mapController.inputListener.OnMerchantQuickEquip += new Action(this.InputListener_OnMerchantQuickEquip);
				this.mapController.inputListener.OnShowMenu += new Action(this.OnShowMenu);
				this.mapController.inputListener.OnViewEquipmentEffectsButtonDown += new Action(this.OnViewEquipmentEffectsButtonDown);
				this.mapController.inputListener.OnViewEquipmentEffectsButtonUp += new Action(this.OnViewEquipmentEffectsButtonUp);
				// Waits one frame, then the coroutine ends; the screen then runs entirely through
				// the subscribed handlers.
				yield return null;
			}
		}

		public partial class OpenedMapState : MapController.MapState
		{
			/// <summary>
			/// resetPlayerPosition is kept until Update places the player at the area spawn point,
			/// which happens a short time after OnEnter.
			/// </summary>
			public OpenedMapState(MapController mapController, bool resetPlayerPosition = false) 
				: base(mapController)
			{
				this.resetPlayerPosition = resetPlayerPosition;
			}

			/// <summary>
			/// When AutoTransitionToAdversaryState is set, the flag is cleared and the adversary
			/// hierarchy is shown instead. That path returns before any subscription, so none of
			/// this state's handlers are attached.
			/// </summary>
			public override void OnEnter()
			{
				if (this.mapController.AutoTransitionToAdversaryState)
				{
					this.mapController.AutoTransitionToAdversaryState = false;
					this.mapController.ShowAdversaryHierarchy(true, false);
					return;
				}
				// Update compares against this timestamp to delay the optional player
				// repositioning.
				this.stateStartTime = Time.time;
				this.mapController.Game.OnPrologueStateChanged += new Action<bool>(this.Game_OnPrologueStateChanged);
				this.mapController.Game.EventDirector.OnEventTriggered += new Action<EventStage>(this.EventDirector_OnEventTriggered);
				this.mapController.Game.EventDirector.OnCinematicFinished += new Action(this.EventDirector_OnCinematicFinished);
				this.mapController.Game.EventDirector.OnFinishedEventTriggers += new Action(this.EventDirector_OnFinishedEventTriggers);
				this.mapController.Game.OnFinishedCombat += new Action<Combat.ResultType, Squad>(this.Game_OnFinishedCombat);
				this.mapController.Game.OnFinishedWaiting += new Action(this.Game_OnFinishedWaiting);
				this.mapController.MissionCompleteController.OnToggled += new Action<bool>(this.MissionCompleteController_OnToggled);
				// Blockade events are allowed only while this state is active; OnExit sets this
				// back to false.
				this.mapController.EventController.AllowBlockadeEvents = true;
				this.ConnectToUIEvents();
				this.mapController.EventController.BlockadeEventPopup.BlockadeMouseBackButton.OnSelected += new Action<NavigableButton, bool>(this.BlockadeMouseBackButton_OnSelected);
				this.mapController.merchantInfoPanel.OnShowMerchantScreen += new Action(this.OnShowMerchantScreen);
				this.mapController.playerMapActor.Interactor.OnEnterMapDoor += new Action<MapDoorCollider>(this.OnPlayerEnterMapDoor);
				this.mapController.playerMapActor.Interactor.OnExitMapDoor += new Action<MapDoorCollider>(this.OnPlayerExitMapDoor);
				this.mapController.playerMapActor.Interactor.OnEnterMapTaskPoint += new Action<MapTaskPointCollider>(this.OnPlayerEnterMapTaskPoint);
				this.mapController.playerMapActor.Interactor.OnExitMapTaskPoint += new Action<MapTaskPointCollider>(this.OnPlayerExitMapTaskPoint);
				this.mapController.playerMapActor.Interactor.OnEnterTask += new Action<TaskMapActor>(this.OnPlayerEnterTask);
				this.mapController.playerMapActor.Interactor.OnExitTask += new Action<TaskMapActor>(this.OnPlayerExitTask);
				this.mapController.playerMapActor.Interactor.OnEnterSquad += new Action<SquadMapActor>(this.OnPlayerEnterSquad);
				this.mapController.playerMapActor.Interactor.OnExitSquad += new Action<SquadMapActor>(this.OnPlayerExitSquad);
				this.mapController.playerMapActor.Interactor.OnEnterMerchant += new Action<MerchantActor>(this.OnPlayerEnterMerchant);
				this.mapController.playerMapActor.Interactor.OnExitMerchant += new Action<MerchantActor>(this.OnPlayerExitMerchant);
				this.mapController.OnEnemySquadLoaded += new Action<Squad>(this.OnEnemySquadLoaded);
				this.mapController.OnEnemySquadUnloaded += new Action<Squad>(this.OnEnemySquadUnloaded);
				this.mapController.Game.OnPlayerResourcesChanged += new Action<global::Peltetix.SRRW.Engine.ResourceCollection.ReadOnlyCollection, global::Peltetix.SRRW.Engine.ResourceCollection.ReadOnlyCollection>(this.Game_OnPlayerResourcesChanged);
				this.mapController.Game.OnMissionConnected += new Action<global::Peltetix.SRRW.Engine.Mission>(this.OnMissionConnected);
				this.mapController.Game.OnMissionDisconnected += new Action<global::Peltetix.SRRW.Engine.Mission>(this.OnMissionDisconnected);
				// Enables map input and switches directional input to movement settings; OnExit
				// reverts both.
				this.mapController.GameController.ToggleMapInputListener(true);
				this.mapController.inputListener.SetMapMovementDirectionalInputSettings();
				// Replays the current toggle state, because OnToggled fires only on changes made
				// after the subscription above.
				if (this.mapController.MissionCompleteController.IsToggledOn)
				{
					this.MissionCompleteController_OnToggled(this.mapController.MissionCompleteController.IsToggledOn);
				}
				// An already-connected mission gets the same handling as one that connects later.
				if (this.mapController.Game.ActiveMission != null)
				{
					this.OnMissionConnected(this.mapController.Game.ActiveMission);
				}
				this.LookAtPlayer();
				// Runs the load handler for every enemy squad actor already on the map, matching
				// what OnEnemySquadLoaded does for squads loaded afterwards.
				foreach (KeyValuePair<Squad, SquadMapActor> keyValuePair in this.mapController.enemySquadActors)
				{
					this.OnEnemySquadLoaded(keyValuePair.Key);
				}
				// Replays an event that was already running when the state was entered.
				if (this.mapController.Game.EventDirector.HasActiveEvent)
				{
					this.EventDirector_OnEventTriggered(this.mapController.Game.EventDirector.ActiveEvent);
				}
				// Only the first matching type gets its enter handler, checked in this order:
				// door, task point, task actor, merchant, squad. If the interactable is none of
				// these, or null, nothing is called.
				if (this.mapController.playerMapActor.Interactor.CurrentInteractable is MapDoorCollider)
				{
					this.OnPlayerEnterMapDoor(this.mapController.playerMapActor.Interactor.CurrentInteractable as MapDoorCollider);
				}
				else if (this.mapController.playerMapActor.Interactor.CurrentInteractable is MapTaskPointCollider)
				{
					this.OnPlayerEnterMapTaskPoint(this.mapController.playerMapActor.Interactor.CurrentInteractable as MapTaskPointCollider);
				}
				else if (this.mapController.playerMapActor.Interactor.CurrentInteractable is TaskMapActor)
				{
					this.OnPlayerEnterTask(this.mapController.playerMapActor.Interactor.CurrentInteractable as TaskMapActor);
				}
				else if (this.mapController.playerMapActor.Interactor.CurrentInteractable is MerchantActor)
				{
					this.OnPlayerEnterMerchant(this.mapController.playerMapActor.Interactor.CurrentInteractable as MerchantActor);
				}
				else if (this.mapController.playerMapActor.Interactor.CurrentInteractable is SquadMapActor)
				{
					this.OnPlayerEnterSquad(this.mapController.playerMapActor.Interactor.CurrentInteractable as SquadMapActor);
				}
				// Seeds the position from the current player position so the first FixedUpdate
				// measures a zero-length move rather than a jump from an old value.
				this.previousPosition = this.mapController.playerMapActor.Position;
				if (this.mapController.AllowShowingUI())
				{
					this.mapController.ShowUI();
				}
				// Applies the current input scheme directly, since a scheme-change event only
				// arrives on a later switch.
				this.InputListener_OnInputSchemeChanged(this.mapController.inputListener.CurrentInputScheme);
			}

			/// <summary>
			/// Map input is disabled first. Mission and squad events are unsubscribed before their
			/// handlers are called for teardown, so those calls cannot re-enter through the events.
			/// </summary>
			public override void OnExit()
			{
				this.mapController.GameController.ToggleMapInputListener(false);
				this.mapController.OnEnemySquadLoaded -= new Action<Squad>(this.OnEnemySquadLoaded);
				this.mapController.OnEnemySquadUnloaded -= new Action<Squad>(this.OnEnemySquadUnloaded);
				this.mapController.MissionCompleteController.OnToggled -= new Action<bool>(this.MissionCompleteController_OnToggled);
				this.mapController.Game.OnMissionConnected -= new Action<global::Peltetix.SRRW.Engine.Mission>(this.OnMissionConnected);
				this.mapController.Game.OnMissionDisconnected -= new Action<global::Peltetix.SRRW.Engine.Mission>(this.OnMissionDisconnected);
				// Mirrors OnEnter: the active mission and every loaded enemy squad get the same
				// disconnect and unload handling as a live event would give them.
				if (this.mapController.Game.ActiveMission != null)
				{
					this.OnMissionDisconnected(this.mapController.Game.ActiveMission);
				}
				foreach (KeyValuePair<Squad, SquadMapActor> keyValuePair in this.mapController.enemySquadActors)
				{
					this.OnEnemySquadUnloaded(keyValuePair.Key);
				}
				this.mapController.EventController.AllowBlockadeEvents = false;
				// These game-level unsubscriptions come before the destroyed check so they are
				// removed even when the controller is being destroyed.
				this.mapController.Game.OnPrologueStateChanged -= new Action<bool>(this.Game_OnPrologueStateChanged);
				this.mapController.Game.EventDirector.OnEventTriggered -= new Action<EventStage>(this.EventDirector_OnEventTriggered);
				this.mapController.Game.EventDirector.OnCinematicFinished -= new Action(this.EventDirector_OnCinematicFinished);
				this.mapController.Game.EventDirector.OnFinishedEventTriggers -= new Action(this.EventDirector_OnFinishedEventTriggers);
				this.mapController.Game.OnFinishedCombat -= new Action<Combat.ResultType, Squad>(this.Game_OnFinishedCombat);
				this.mapController.Game.OnFinishedWaiting -= new Action(this.Game_OnFinishedWaiting);
				this.mapController.Game.OnPlayerResourcesChanged -= new Action<global::Peltetix.SRRW.Engine.ResourceCollection.ReadOnlyCollection, global::Peltetix.SRRW.Engine.ResourceCollection.ReadOnlyCollection>(this.Game_OnPlayerResourcesChanged);
				// A destroyed controller stops here, skipping input-setting reverts, UI unhooking
				// and interactor cleanup, which touch the controller's own objects.
				if (this.mapController.destroyed)
				{
					return;
				}
				this.mapController.inputListener.RevertDirectionalInputSettings();
				this.DisconnectFromUIEvents();
				this.mapController.EventController.BlockadeEventPopup.BlockadeMouseBackButton.OnSelected -= new Action<NavigableButton, bool>(this.BlockadeMouseBackButton_OnSelected);
				this.mapController.merchantInfoPanel.OnShowMerchantScreen -= new Action(this.OnShowMerchantScreen);
				this.mapController.playerMapActor.Interactor.OnEnterMapDoor -= new Action<MapDoorCollider>(this.OnPlayerEnterMapDoor);
				this.mapController.playerMapActor.Interactor.OnExitMapDoor -= new Action<MapDoorCollider>(this.OnPlayerExitMapDoor);
				this.mapController.playerMapActor.Interactor.OnEnterMapTaskPoint -= new Action<MapTaskPointCollider>(this.OnPlayerEnterMapTaskPoint);
				this.mapController.playerMapActor.Interactor.OnExitMapTaskPoint -= new Action<MapTaskPointCollider>(this.OnPlayerExitMapTaskPoint);
				this.mapController.playerMapActor.Interactor.OnEnterTask -= new Action<TaskMapActor>(this.OnPlayerEnterTask);
				this.mapController.playerMapActor.Interactor.OnExitTask -= new Action<TaskMapActor>(this.OnPlayerExitTask);
				this.mapController.playerMapActor.Interactor.OnEnterSquad -= new Action<SquadMapActor>(this.OnPlayerEnterSquad);
				this.mapController.playerMapActor.Interactor.OnExitSquad -= new Action<SquadMapActor>(this.OnPlayerExitSquad);
				this.mapController.playerMapActor.Interactor.OnEnterMerchant -= new Action<MerchantActor>(this.OnPlayerEnterMerchant);
				this.mapController.playerMapActor.Interactor.OnExitMerchant -= new Action<MerchantActor>(this.OnPlayerExitMerchant);
				// Passes a zero amount to every chasing enemy squad in the player's area.
				this.UpdateEnemyMovement(0f);
				// Uses the same type order as OnEnter, so the interactable whose enter handler ran
				// also gets its exit handler.
				if (this.mapController.playerMapActor.Interactor.CurrentInteractable is MapDoorCollider)
				{
					this.OnPlayerExitMapDoor(this.mapController.playerMapActor.Interactor.CurrentInteractable as MapDoorCollider);
				}
				else if (this.mapController.playerMapActor.Interactor.CurrentInteractable is MapTaskPointCollider)
				{
					this.OnPlayerExitMapTaskPoint(this.mapController.playerMapActor.Interactor.CurrentInteractable as MapTaskPointCollider);
				}
				else if (this.mapController.playerMapActor.Interactor.CurrentInteractable is TaskMapActor)
				{
					this.OnPlayerExitTask(this.mapController.playerMapActor.Interactor.CurrentInteractable as TaskMapActor);
				}
				else if (this.mapController.playerMapActor.Interactor.CurrentInteractable is MerchantActor)
				{
					this.OnPlayerExitMerchant(this.mapController.playerMapActor.Interactor.CurrentInteractable as MerchantActor);
				}
				else if (this.mapController.playerMapActor.Interactor.CurrentInteractable is SquadMapActor)
				{
					this.OnPlayerExitSquad(this.mapController.playerMapActor.Interactor.CurrentInteractable as SquadMapActor);
				}
				// The info bar is always hidden and the cursor reset, but the whole map UI is
				// hidden only when DoHideMapUIDuringStateTransition is set.
				this.mapController.buttonInfoBar.SetVisible(false);
				this.mapController.CursorController.SetState(CursorController.State.SystemDefault);
				if (this.mapController.DoHideMapUIDuringStateTransition)
				{
					this.mapController.HideUI();
				}
			}
			/// <summary>
			/// Timed UI panels are checked every frame. On the one frame that repositions the
			/// player, base.Update is skipped. Example: entered at 5.00 s, a frame at 5.05 s does
			/// nothing extra, and a frame at 5.11 s places the player and clears the flag.
			/// </summary>
			public override void Update(float deltaTime)
			{
				this.CheckTimedUIPanels(deltaTime);
				if (this.resetPlayerPosition && Time.time - this.stateStartTime > 0.1f)
				{
					this.mapController.PlacePlayerAtAreaSpawnPosition();
					this.resetPlayerPosition = false;
					return;
				}
				base.Update(deltaTime);
			}
			/// <summary>
			/// Enemies advance by the distance the current actor moved since the last fixed step.
			/// Example: a move from (0,0,0) to (3,0,4) gives a magnitude of 5.
			/// </summary>
			public override void FixedUpdate(float deltaTime)
			{
				Vector3 movement = this.mapController.CurrentMapActor.Position - this.previousPosition;
				this.UpdateEnemyMovement(movement.magnitude);
				this.previousPosition = this.mapController.CurrentMapActor.Position;
				// When looking at the player, the camera follows only if free-look mouse control
				// is not connected or following is forced; otherwise the camera is left alone.
				// Task and squad targets are followed on every step.
				switch (this.cameraLookAtTarget)
				{
				case MapController.MapState.CameraLookAtTarget.Player:
					if (!this.isConnectedToFreeLookMouseControl || this.forceCameraToFollowPlayer)
					{
						this.mapController.SetCameraFocalPoint(this.mapController.CurrentMapActor.Position);
						return;
					}
					break;
				case MapController.MapState.CameraLookAtTarget.Task:
					this.mapController.SetCameraFocalPoint(this.lookAtTask.Position);
					return;
				case MapController.MapState.CameraLookAtTarget.Squad:
					this.mapController.SetCameraFocalPoint(this.lookAtSquad.Position);
					return;
				default:
					return;
				}
			}
			/// <summary>
			/// Only squads whose current map behaviour has attackPlayer set, and whose area equals
			/// the player squad's current area, move toward the player's position. All others stay
			/// put.
			/// </summary>
			private void UpdateEnemyMovement(float amount)
			{
				foreach (KeyValuePair<Squad, SquadMapActor> keyValuePair in this.mapController.enemySquadActors)
				{
					if (keyValuePair.Key.CurrentMapSquadBehaviour.attackPlayer && keyValuePair.Key.CurrentArea == this.mapController.Game.PlayerSquad.CurrentArea)
					{
						keyValuePair.Value.MoveTowardsPlayer(amount, this.mapController.playerMapActor.Position);
					}
				}
			}

			public override IEnumerator CloseMap()
			{
				yield return this.DoCloseMap();
			}

			/// <summary>
			/// UI events are detached while the new map loads. They are reattached only if this
			/// object is still the controller's state afterwards, since the load may have switched
			/// to another state.
			/// </summary>
			public override IEnumerator ChangeMap(Map map)
			{
				this.DisconnectFromUIEvents();
				yield return this.mapController.LoadMap(map);
				if (this.mapController.State != this)
				{
					yield break;
				}
				this.ConnectToUIEvents();
				yield break;
			}

			public override IEnumerator OpenAdversaryHierarchy(bool idleOnComplete, bool closeOnComplete)
			{
				yield return this.DoOpenAdversaryHierarchy(idleOnComplete, closeOnComplete);
			}

			public override IEnumerator OpenRebelBase()
			{
				yield return this.DoOpenRebelBase();
			}

			/// <summary>
			/// Only sets the target; the camera moves on the next FixedUpdate pass.
			/// </summary>
			public override IEnumerator LookAtPlayer()
			{
				this.cameraLookAtTarget = MapController.MapState.CameraLookAtTarget.Player;
				yield break;
			}

			/// <summary>
			/// Drops free-look mouse control, waits frame by frame until the camera is on the
			/// player, and then reconnects free-look only for the keyboard-and-mouse scheme.
			/// </summary>
			private IEnumerator DoMouseBasedLookAtPlayer()
			{
				this.cameraLookAtTarget = MapController.MapState.CameraLookAtTarget.Player;
				this.DisconnectFromFreeLookMouseControls();
				while (!this.mapController.IsCameraOnPlayer)
				{
					yield return null;
				}
				if (this.mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse)
				{
					this.ConnectToFreeLookMouseControls();
				}
				yield break;
			}

			public override IEnumerator LookAtTask(Map.MapTask task)
			{
				this.lookAtTask = this.mapController.GetTaskActor(task);
				// Falls back to following the player when the controller has no actor for the
				// task.
				this.cameraLookAtTarget = ((!(this.lookAtTask != null)) ? MapController.MapState.CameraLookAtTarget.Player : MapController.MapState.CameraLookAtTarget.Task);
				yield break;
			}

			public override IEnumerator LookAtSquad(Squad squad)
			{
				this.lookAtSquad = this.mapController.GetEnemySquadActor(squad);
				// Falls back to following the player when the squad has no actor on the map.
				this.cameraLookAtTarget = ((!(this.lookAtSquad != null)) ? MapController.MapState.CameraLookAtTarget.Player : MapController.MapState.CameraLookAtTarget.Squad);
				yield break;
			}

			/// <summary>
			/// Replaces the controller's state with a cinematic state and finishes without waiting
			/// for the cinematic.
			/// </summary>
			public override IEnumerator PlayCinematic(MapCinematic cinematic)
			{
				this.mapController.State = new MapController.CinematicMapState(this.mapController, cinematic);
				yield break;
			}

			public override IEnumerator AddPendingAreaTask(Map map, MapTaskData taskData)
			{
				// Both overloads call the controller loader with true as the last argument; one
				// passes a whole map and the other a single area.
				this.mapController.LoadPendingAreaTask(map, taskData, true);
				yield break;
			}

			public override IEnumerator AddPendingAreaTask(Map.MapArea area, MapTaskData taskData)
			{
				this.mapController.LoadPendingAreaTask(area, taskData, true);
				yield break;
			}

			/// <summary>
			/// Waits for any loading actor of the task before removing it. The door and layer
			/// variants below follow the same pattern.
			/// </summary>
			public override IEnumerator ResolveAreaTask(Map.MapTask task)
			{
				yield return this.WaitWhileTaskMapActorIsLoading(task);
				this.mapController.RemoveAreaTask(task, true);
				yield break;
			}

			public override IEnumerator ClaimArea(Map.MapArea area)
			{
				this.mapController.RevealAreaBlockingTasks(area, true);
				yield break;
			}

			public override IEnumerator AssignDoorTask(Map.MapTask task)
			{
				this.mapController.LoadDoorTask(task, true);
				yield break;
			}

			public override IEnumerator ResolveDoorTask(Map.MapTask task)
			{
				yield return this.WaitWhileTaskMapActorIsLoading(task);
				this.mapController.RemoveDoorTask(task, true);
				yield break;
			}

			public override IEnumerator AssignLayerTask(Map.MapTask task)
			{
				this.mapController.LoadLayerTask(task, true);
				yield break;
			}

			public override IEnumerator ResolveLayerTask(Map.MapTask task)
			{
				yield return this.WaitWhileTaskMapActorIsLoading(task);
				this.mapController.RemoveLayerTask(task, true);
				yield break;
			}

			/// <summary>
			/// After applying the task's current state, the task info panel is hidden if it shows
			/// this task and may no longer show UI.
			/// </summary>
			public override IEnumerator ChangeTaskState(Map.MapTask task)
			{
				yield return this.WaitWhileTaskMapActorIsLoading(task);
				this.mapController.SetTaskState(task, task.State, true);
				if (task == this.mapController.taskInfoPanel.ActiveTask && !this.mapController.taskInfoPanel.AllowUIToShow)
				{
					this.mapController.taskInfoPanel.Hide(-1f);
				}
				yield break;
			}

			/// <summary>
			/// Both the loading wait and the icon change are awaited, so the caller resumes only
			/// after the icon coroutine has finished.
			/// </summary>
			public override IEnumerator ChangeTaskIcon(Map.MapTask task, string icon)
			{
				yield return this.WaitWhileTaskMapActorIsLoading(task);
				yield return this.mapController.SetTaskIcon(task, icon, true);
				yield break;
			}

			/// <summary>
			/// The condition holds only while the task has an entry in taskMapActors and that actor
			/// is still loading. A task with no actor does not block.
			/// </summary>
			private IEnumerator WaitWhileTaskMapActorIsLoading(Map.MapTask task)
			{
				yield return new WaitWhile(() => this.mapController.taskMapActors.ContainsKey(task) && this.mapController.taskMapActors[task].IsLoading);
				yield break;
			}

			/// <summary>
			/// Returns at once when there is no player actor. Otherwise waits until a map
			/// composition exists, places the player and snaps the camera focus to the new
			/// position.
			/// </summary>
			public override IEnumerator PlacePlayerInArea(Map.MapArea area)
			{
				if (this.mapController.playerMapActor == null)
				{
					yield break;
				}
				yield return new WaitWhile(() => this.mapController.currentMapComposition == null);
				this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, area);
				this.mapController.SetCameraFocalPoint(this.mapController.playerMapActor.Position);
				yield break;
			}

			public override IEnumerator PlacePlayerAtTask(Map.MapTask task)
			{
				if (this.mapController.playerMapActor == null)
				{
					yield break;
				}
				yield return new WaitWhile(() => this.mapController.currentMapComposition == null);
				this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, task);
				this.mapController.SetCameraFocalPoint(this.mapController.playerMapActor.Position);
				yield break;
			}

			/// <summary>
			/// The destination is chosen in priority order: the task if given, else the door, else
			/// the target area. The camera focus then jumps to the player.
			/// </summary>
			public override IEnumerator FastTravelPlayer(Map.MapArea from, Map.MapArea to, Map.MapDoor door, Map.MapTask task)
			{
				if (this.mapController.playerMapActor == null)
				{
					yield break;
				}
				yield return new WaitWhile(() => this.mapController.currentMapComposition == null);
				if (task != null)
				{
					this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, task);
				}
				else if (door != null)
				{
					this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, door);
				}
				else
				{
					this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, to);
				}
				this.mapController.SetCameraFocalPoint(this.mapController.playerMapActor.Position);
				yield break;
			}

			/// <summary>
			/// The landing spot is the door on the other side of the collider pair. It is found by
			/// looking up the given door's ReferenceID in its own area of the current composition.
			/// </summary>
			public override IEnumerator MovePlayerToAreaThroughDoor(Map.MapDoor door, Map.MapArea area, Map.MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
			{
				if (this.mapController.playerMapActor == null)
				{
					yield break;
				}
				Map.MapDoor destinationDoor2 = this.mapController.currentMapComposition.GetArea(door.MapArea.ID).doorCollidersByReferenceID[door.ReferenceID].GetOtherDoorCollider().Door;
				this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, destinationDoor2);
				yield break;
			}

			/// <summary>
			/// Does nothing for a squad that has no actor on the map.
			/// </summary>
			public override IEnumerator RemoveEnemySquadFromMap(Squad squad)
			{
				if (!this.mapController.enemySquadActors.ContainsKey(squad))
				{
					yield break;
				}
				this.mapController.UnloadEnemySquad(squad);
				yield break;
			}

			/// <summary>
			/// LoadEnemySquad supplies the actor that is then placed, so the squad is loaded before
			/// any placement. The two methods below work the same way.
			/// </summary>
			public override IEnumerator PlaceEnemySquadInArea(Squad squad, Map.MapArea area)
			{
				SquadMapActor squadMapActor = this.mapController.LoadEnemySquad(squad);
				this.mapController.PlaceActorAtPosition(squadMapActor, area);
				yield break;
			}

			public override IEnumerator MoveEnemySquadToAreaThroughDoor(Squad squad, Map.MapDoor door, Map.MapArea area, Map.MapDoor destinationDoor)
			{
				// Uses the same pair lookup as the player version: the squad lands at the door on
				// the other side of the given one.
				Map.MapDoor destinationDoor2 = this.mapController.currentMapComposition.GetArea(door.MapArea.ID).doorCollidersByReferenceID[door.ReferenceID].GetOtherDoorCollider().Door;
				SquadMapActor squadMapActor = this.mapController.LoadEnemySquad(squad);
				this.mapController.PlaceActorAtPosition(squadMapActor, destinationDoor2);
				yield break;
			}

			public override IEnumerator MoveEnemySquadToDoor(Squad squad, Map.MapDoor door)
			{
				SquadMapActor squadMapActor = this.mapController.LoadEnemySquad(squad);
				this.mapController.PlaceActorAtPosition(squadMapActor, door);
				yield break;
			}

			/// <summary>
			/// Set when OnEnter runs its full path; Update checks it for the 0.1 s respawn delay.
			/// </summary>
			private float stateStartTime;

			/// <summary>
			/// Used by FixedUpdate to turn the player's movement into an enemy movement amount.
			/// </summary>
			private Vector3 previousPosition;

			private Vector2 lastMovementDirection;

			/// <summary>
			/// Chooses which actor FixedUpdate focuses the camera on; it falls back to Player when
			/// a task or squad actor is missing.
			/// </summary>
			private MapController.MapState.CameraLookAtTarget cameraLookAtTarget;

			private TaskMapActor lookAtTask;

			private SquadMapActor lookAtSquad;

			private float timeSinceLastInput;

			private EventStage currentBlockadeEventStage;

			/// <summary>
			/// Cleared by Update after the one-time respawn, so the reposition happens only once
			/// per state instance.
			/// </summary>
			private bool resetPlayerPosition;

			private IPlayerInteractable lastPlayerEnteredInteractable;

			private Merchant currentMerchant;

			private bool isConnectedToUIEvents;
		}
	}
}
