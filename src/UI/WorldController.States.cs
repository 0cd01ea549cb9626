/*
 * World presentation runs as a set of context states that WorldController swaps through GoToState.
 * GoToState yields the old state's OnExit, calls its DisconnectEvents, stores the new state, calls
 * its ConnectEvents and then yields its OnEnter. Each state holds the controller and works on it
 * directly: it repositions unit actors, switches level composition setups and moves cameras. The
 * combat states also carry the Combat they present. The default state wires input and player-squad
 * events while no combat is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
	public partial class WorldController : GameMonoBehaviour, IWorldContextController
	{
		/// <summary>
		/// Base for every context state. OnEnter and OnExit are coroutines that GoToState yields
		/// on, so a transition waits until both have finished. The hooks do nothing by default, so
		/// a subclass overrides only what it needs.
		/// </summary>
		public abstract class WorldContextState
		{
			protected WorldController worldController;

			public WorldContextState(WorldController worldController)
			{
				this.worldController = worldController;
			}
			/// <summary>
			/// Yielded after ConnectEvents, so any handler this state subscribes is already live
			/// while OnEnter runs.
			/// </summary>
			public virtual IEnumerator OnEnter()
			{
				yield break;
			}

			public virtual IEnumerator OnExit()
			{
				yield break;
			}

			/// <summary>
			/// Called before OnEnter. DisconnectEvents is called after OnExit, and also from the
			/// controller's OnDestroy for the current state.
			/// </summary>
			public virtual void ConnectEvents() { }

			public virtual void DisconnectEvents() { }
		}

		public class CampingState : WorldContextState
		{
			public CampingState(WorldController worldController)
			   : base(worldController)
			{
			}

			/// <summary>
			/// Waits for IsLevelLoading to clear, which happens in OnLevelAssetLoaded, so the
			/// composition being set up is the newly loaded one. SetUnitsInCampingPositions returns
			/// early unless the controller's state is a CampingState. That check passes here
			/// because GoToState assigns the state before yielding OnEnter.
			/// </summary>
			public override IEnumerator OnEnter()
			{
				while (worldController.IsLevelLoading)
				{
					yield return null;
				}

				if (worldController.levelComposition != null)
				{
					worldController.levelComposition.SetupForCamping();
				}

				worldController.SetUnitsInCampingPositions();
			}

			/// <summary>
			/// Undoes the camping setup: restores the default composition, destroys the squad
			/// leader actor spawned for camping, and moves the camping actors back into their
			/// combat position containers.
			/// </summary>
			public override IEnumerator OnExit()
			{
				if (worldController.levelComposition != null)
				{
					worldController.levelComposition.SetupForDefault();
				}
				
				Tools.DestroyChildren(worldController.squadLeaderPosition);
				worldController.SetUnitsInNormalCombatPositions();

				yield break;
			}
		}

		/// <summary>
		/// Base for states shown during a combat. It keeps the Combat so subclasses can reach its
		/// units.
		/// </summary>
		public abstract class CombatContextState : WorldContextState
		{
			protected Combat combat;

			public CombatContextState(WorldController worldController, Combat combat)
				: base(worldController)
			{
				this.combat = combat;
			}

			/// <summary>
			/// Removes each enemy combat unit's actor, which RemoveUnit also records as dead for
			/// ClearDeadUnits. It then destroys whatever is still parented under position index 6
			/// and up, which includes actors that are not keyed by a unit, such as the merchant
			/// sprite.
			/// </summary>
			public void ClearEnemySquad()
			{
				var enemyUnits = combat.GetEnemyUnits();
				for (int i = 0, count = enemyUnits.Count; i < count; ++i)
				{
					worldController.RemoveUnit(enemyUnits[i].Unit, true);
				}

				for (int i = 6; i < worldController.unitPositions.Count; ++i) // Remove adversary units
				{
					Tools.DestroyChildren(worldController.unitPositions[i].gameObject);
				}
			}
		}

		public class CombatIntroState : CombatContextState
		{
			public CombatIntroState(WorldController worldController, Combat combat)
				: base(worldController, combat)
			{
			}

			/// <summary>
			/// Turns the world on and waits one frame before activating the default camera. It then
			/// yields a nested GoToState into CombatNormalState. That call runs this state's
			/// (empty) OnExit and replaces it as the controller's state.
			/// </summary>
			public override IEnumerator OnEnter()
			{
				worldController.ToggleWorld(true);

				yield return null;

				worldController.defaultCamera.gameObject.SetActive(true);

				yield return worldController.EnterNormalCombatState(combat);
			}
		}

		public class CombatInterstitialState : CombatContextState
		{
			private HashSet<string> interstitialUnits;
			private Boolean isPlayerUnitPower;

			public CombatInterstitialState(WorldController worldController, Combat combat,
				HashSet<string> interstitialUnits, Boolean isPlayerUnitPower)
				: base(worldController, combat)
			{
				this.interstitialUnits = interstitialUnits;
				this.isPlayerUnitPower = isPlayerUnitPower;
			}

			/// <summary>
			/// Switches the composition to its interstitial setup and moves only the listed unit
			/// IDs into interstitial containers, hiding the rest. It then waits for the camera
			/// blend toward the player or enemy interstitial camera.
			/// </summary>
			public override IEnumerator OnEnter()
			{
				if (worldController.levelComposition != null)
				{
					worldController.levelComposition.SetupForCombatInterstitial();
				}

				worldController.SetUnitsInInterstitialCombatPositions(interstitialUnits);

				yield return worldController.StartCoroutine(worldController.TransitionCameraToInterstitial(isPlayerUnitPower));
			}

			/// <summary>
			/// Mirrors OnEnter: default composition, units returned to normal containers (which
			/// also clears interstitialOngoing), then the camera blend back to the phase camera.
			/// </summary>
			public override IEnumerator OnExit()
			{
				if (worldController.levelComposition != null)
				{
					worldController.levelComposition.SetupForDefault();
				}

				worldController.SetUnitsInNormalCombatPositions();

				yield return worldController.StartCoroutine(worldController.TransitionCameraToNormal());
			}
		}

		public class CombatNormalState : CombatContextState
		{
			public CombatNormalState(WorldController worldController, Combat combat)
				: base(worldController, combat)
			{
			}

			/// <summary>
			/// Applies the current phase once on entry, since the subscribed event only fires on
			/// later phase changes.
			/// </summary>
			public override IEnumerator OnEnter()
			{
				OnCombatPhaseChanged(worldController.CombatController.CurrentPhase);
				yield break;
			}

			public override void ConnectEvents()
			{
				worldController.CombatController.OnCombatPhaseChanged += OnCombatPhaseChanged;
			}

			public override void DisconnectEvents()
			{
				worldController.CombatController.OnCombatPhaseChanged -= OnCombatPhaseChanged;
			}

			/// <summary>
			/// Enemy phase selects the enemy-turn camera, player phase the player-turn camera, and
			/// any other phase turns all turn and target cameras off.
			/// </summary>
			private void OnCombatPhaseChanged(CombatController.Phase phase)
			{
				// Ensures camera always finds the right place
				// even without transition
				worldController.ResetCameraFocalPoint();

				switch (phase)
				{
					case CombatController.Phase.Enemy:
						worldController.TransitionToEnemyTurnCamera();
						break;
					case CombatController.Phase.Player:
						worldController.TransitionToPlayerTurnCamera();
						break;
					default:
						worldController.TransitionToDefaultCamera();
						break;
				}
			}
		}

		/// <summary>
		/// Out-of-combat state: enables the world input listener and keeps the displayed squad in
		/// sync with hires, releases and position changes.
		/// </summary>
		public class DefaultState : WorldContextState
		{
			private Squad playerSquad;

			public DefaultState(WorldController worldController, Squad playerSquad)
				: base(worldController)
			{
				this.playerSquad = playerSquad;
			}

			/// <summary>
			/// Opens the map only when a mission is active, no combat is running, map travel is not
			/// blocked and no merchant encounter is open. With an open merchant encounter it opens
			/// the game menu in map context instead.
			/// </summary>
			public override IEnumerator OnEnter()
			{
				worldController.GameController.ToggleWorldControllerInputListener(true);

				worldController.ShowPlayerSquad();
				RefreshPlayerUnitStates();

				if (worldController.Game.ActiveMission != null
				    && worldController.Game.ActiveCombat == null
				    && !worldController.Game.IsMapTravelBlocked
				    && worldController.Game.MerchantEncounter == null)
				{
					worldController.MapController.Open();
				}

				if (worldController.Game.MerchantEncounter != null)
				{
					worldController.GameMenuController.Toggle(true, GameMenuController.PauseContext.Map, true);
				}

				this.OnInputSchemeChanged(worldController.inputListener.CurrentInputScheme);
				yield break;
			}

			public override IEnumerator OnExit()
			{
				worldController.GameController.ToggleWorldControllerInputListener(false);
				yield break;
			}

			public override void ConnectEvents()
			{
				worldController.inputListener.OnDirectionalInput += OnDirectionalInput;
				worldController.inputListener.OnBack += OnBackButtonPressed;
				worldController.inputListener.OnConfirm += OnConfirmButtonPressed;
				worldController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;

				worldController.Game.PlayerSquad.OnUnitPositionsChanged += worldController.ShowPlayerSquad;

				worldController.Game.PlayerSquad.OnUnitHired += OnUnitAdded;
				worldController.Game.PlayerSquad.OnUnitReleased += OnUnitRemoved;
			}

			/// <summary>
			/// OnDestroy calls this before setting destroyed, so the handlers are still removed
			/// there. The guard skips only later calls made after destruction.
			/// </summary>
			public override void DisconnectEvents()
			{
				if (worldController.destroyed) return;

				worldController.inputListener.OnDirectionalInput -= OnDirectionalInput;
				worldController.inputListener.OnBack -= OnBackButtonPressed;
				worldController.inputListener.OnConfirm -= OnConfirmButtonPressed;
				worldController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;

				if (worldController.Game == null) return;

				worldController.Game.PlayerSquad.OnUnitPositionsChanged -= worldController.ShowPlayerSquad;

				worldController.Game.PlayerSquad.OnUnitHired -= OnUnitAdded;
				worldController.Game.PlayerSquad.OnUnitReleased -= OnUnitRemoved;
			}

			private void OnDirectionalInput(Vector2 direction)
			{
			}

			private void OnBackButtonPressed()
			{
			}

			private void OnConfirmButtonPressed()
			{
			}

			private void OnInputSchemeChanged(ControllerSupport.GameInputScheme currentScheme)
			{
			}

			private void OnMapButtonSelected(NavigableButton button, bool isSelected)
			{
				if (worldController.Game.MerchantEncounter != null)
				{
					worldController.Game.LeaveMerchantEncounter();
				}

				if (isSelected && !worldController.MapController.IsBusy)
				{
					worldController.MapController.Open();
				}
			}

			private void OnRosterButtonSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected && !worldController.MapController.IsBusy)
				{
					worldController.GameMenuController.Toggle(
						true, GameMenuController.PauseContext.Map, false, true);
				}
			}

			private void OnMerchantButtonSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected && !worldController.MapController.IsBusy)
				{
					worldController.GameMenuController.Toggle(
						true, GameMenuController.PauseContext.Map, true);
				}
			}

			private void OnLeavePlanetButtonSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected && !worldController.MapController.IsBusy)
				{
					worldController.Game.EndMission();
				}
			}

			/// <summary>
			/// Looks up which of the six squad slots holds the hired unit. A unit found in no slot
			/// falls back to A1.
			/// </summary>
			private void OnUnitAdded(Unit unit)
			{
				Combat.Position position = Combat.Position.A1;

				if (playerSquad.FrontTopUnit == unit)
				{
					position = Combat.Position.A1;
				}
				else if (playerSquad.FrontMiddleUnit == unit)
				{
					position = Combat.Position.A2;
				}
				else if (playerSquad.FrontBottomUnit == unit)
				{
					position = Combat.Position.A3;
				}
				else if (playerSquad.BackTopUnit == unit)
				{
					position = Combat.Position.B1;
				}
				else if (playerSquad.BackMiddleUnit == unit)
				{
					position = Combat.Position.B2;
				}
				else if (playerSquad.BackBottomUnit == unit)
				{
					position = Combat.Position.B3;
				}

				worldController.SetUnit(unit, position);
			}

			private void OnUnitRemoved(Unit unit)
			{
				worldController.RemoveUnit(unit, true);
			}
			
			/// <summary>
			/// Sends each occupied slot's actor back to full idle. Empty slots and units without an
			/// actor are skipped.
			/// </summary>
			private void RefreshPlayerUnitStates()
			{
				RefreshPlayerUnitState(playerSquad.FrontTopUnit);
				RefreshPlayerUnitState(playerSquad.FrontMiddleUnit);
				RefreshPlayerUnitState(playerSquad.FrontBottomUnit);
				RefreshPlayerUnitState(playerSquad.BackTopUnit);
				RefreshPlayerUnitState(playerSquad.BackMiddleUnit);
				RefreshPlayerUnitState(playerSquad.BackBottomUnit);
			}

			private void RefreshPlayerUnitState(Unit unit)
			{
				if (unit != null)
				{
					var unitActor = worldController.GetUnitActor(unit.ID);
					
					if (unitActor != null)
					{
						unitActor.GoToFullIdleState();
					}
				}
			}

			private void ClearNonPlayerUnits()
			{
				worldController.RemoveUnit(Combat.Position.Z1, true);
				worldController.RemoveUnit(Combat.Position.Z2, true);
				worldController.RemoveUnit(Combat.Position.Z3, true);
				worldController.RemoveUnit(Combat.Position.Y1, true);
				worldController.RemoveUnit(Combat.Position.Y2, true);
				worldController.RemoveUnit(Combat.Position.Y3, true);
			}
		}

		/// <summary>
		/// Has no behaviour of its own. It gives GoToState a state to hold when there is no squad
		/// or the controller is starting up.
		/// </summary>
		public class DisconnectedState : WorldContextState
		{
			public DisconnectedState(WorldController worldController)
				: base(worldController)
			{
			}
		}
	}
}
