/*
 * Drives the mission-selection scene. On game connect it points the space camera at the selected
 * planet, or the first one, and plays an intro. The player then cycles planets, confirms one,
 * cycles its missions and starts one. Input goes through nested state objects: assigning State
 * exits the old state and enters the new one, and each input state subscribes its handlers on
 * enter and removes them on exit, so only one state reacts at a time. The planet and mission
 * indices are shared by the states and the show/hide helpers, while coroutines sequence
 * projections, panels, audio and camera moves.
 */
#pragma warning disable 0219
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class MissionSelectionControllerNew : GameMonoBehaviour
	{
		[SerializeField]
		private MissionSelectionInputListener inputListener = null;
		[SerializeField]
		private MissionSelectionSpaceCamera spaceCamera = null;
		[SerializeField]
		private MissionSelectionBossProjector bossProjector = null;
		[SerializeField]
		private MissionSelectionDetailsPanel detailsPanel = null;
		[SerializeField]
		private MissionSelectionBossPanel bossPanel = null;
		[SerializeField]
		private MissionSelectPlanetDetails planetDetails = null;
		[SerializeField]
		private MissionSelectMissionName missionName = null;
		[SerializeField]
		private NavigableButton startButton = null;
		[Header("Boss Projection")]
		[SerializeField]
		private BasicSpriteAnimation bossProjection = null;
		[SerializeField]
		private SpriteAnimationAsset bossProjectionIn = null;
		[SerializeField]
		private SpriteAnimationAsset bossProjectionOut = null;
		[SerializeField]
		private SpriteAnimationAsset bossProjectionIdle = null;
		[Header("Planet Projection")]
		[SerializeField]
		private BasicSpriteAnimation planetProjection = null;
		[SerializeField]
		private SpriteAnimationAsset planetProjectionIn = null;
		[SerializeField]
		private SpriteAnimationAsset planetProjectionOut = null;
		[SerializeField]
		private SpriteAnimationAsset planetProjectionIdle = null;
		[Header("Other Visuals")]
		[SerializeField]
		private AnimatingPanel reticle = null;		
		[SerializeField]
		private ParticleSystem warp = null;
		[SerializeField]
		private float introDelay = 0f;
		[SerializeField]
		private float outroDelay = 0f;
		[SerializeField]
		private Color sceneTransitionColor;
		[Header("Audio")]
		[SerializeField]
		private AudioClip changeMission = null;
		[SerializeField]
		private AudioClip targetPlanet = null;
		[SerializeField]
		private AudioClip shipTurning = null;
		[SerializeField]
		private List<SFX> intro = null;
		[SerializeField]
		private List<SFX> outro = null;
		/// <summary>
		/// Index into Game.CurrentPlanetSet.Planets, kept in range by the wrap in CyclePlanet;
		/// stays 0 when no planet was selected on connect, matching the Planets[0] the camera snaps
		/// to.
		/// </summary>
		private int selectedPlanetIndex = 0;
		/// <summary>
		/// Index into the selected planet's Missions; reset to 0 every time SelectingMissionState
		/// is entered.
		/// </summary>
		private int selectedMissionIndex = 0;
		/// <summary>
		/// Handle of the running AnimateMove, so a new planet change can stop it before starting
		/// another; null when no move is running.
		/// </summary>
		private Coroutine moveCoroutine = null;
		/// <summary>
		/// Handle from AudioController.Play for the ship-turning sound, used to stop the previous
		/// sound before a new one starts and when the camera stops.
		/// </summary>
		private string shipTurningAudio = null;
		/// <summary>
		/// One intro or outro sound; delay is waited after the previous entry in the list has
		/// played, not from the start of the sequence.
		/// </summary>
		[System.Serializable]
		private struct SFX
		{
			public AudioClip audio;
			public float delay;
		}
		private MissionSelectionState state = null;
		/// <summary>
		/// Setting a state runs the old state's OnExit before the new one's OnEnter, so the old
		/// handlers are gone before new ones subscribe. The controller reference is assigned before
		/// OnEnter because OnEnter uses it. Assigning null only exits the current state.
		/// </summary>
		private MissionSelectionState State
		{
			get
			{
				return state;
			}
			set
			{
				if (state != null)
				{
					state.OnExit();
				}
				state = value;
				if (state != null)
				{
					state.missionSelectionController = this;
					state.OnEnter();
				}
			}
		}
		public MissionSelectionInputListener InputListener { get { return inputListener; } }

		/// <summary>
		/// Forwards to the current state, which decides whether left and right cycle planets, cycle
		/// missions or do nothing (WaitingForAnimationState).
		/// </summary>
		public void SelectLeft()
		{
			State.NavigateLeft();
		}

		public void SelectRight()
		{
			State.NavigateRight();
		}

		// Unity methods

		private void Awake()
		{
            // Scene setup runs only in the scene named "MissionSelection". The projections start
            // hidden, and WaitingForAnimationState ignores input until AnimateIntro picks a real
            // state. ConnectGameHandlers runs in any scene.
            if (SceneManager.GetActiveScene().name == "MissionSelection")
            {
				bossProjection.gameObject.SetActive(false);
				planetProjection.gameObject.SetActive(false);
				State = new WaitingForAnimationState();
			}
			ConnectGameHandlers();
		}

		/// <summary>
		/// Pairs with ConnectGameHandlers in Awake.
		/// </summary>
		private void OnDestroy()
		{
			DisconnectGameHandlers();
		}

		protected override void OnGameConnected(SRRWGame game)
		{
            if (SceneManager.GetActiveScene().name == "MissionSelection")
            {
				// With a selected planet, the camera snaps to it and its index is found by
				// reference comparison. Otherwise the camera faces Planets[0], which requires the
				// set to hold at least one planet.
				if (game.CurrentPlanetSet.SelectedPlanet != null)
				{
					spaceCamera.SnapTo(SpaceCoordinatesToVector(game.CurrentPlanetSet.SelectedPlanet.PlanetData.spaceCoordinates));
					// Get index for selected planet
					for (int i = 0, imax = game.CurrentPlanetSet.Planets.Count; i < imax; i++)
					{
						if (game.CurrentPlanetSet.Planets[i] == game.CurrentPlanetSet.SelectedPlanet)
						{
							selectedPlanetIndex = i;
							break;
						}
					}
				}
				else
				{
					Planet firstPlanet = game.CurrentPlanetSet.Planets[0];
					spaceCamera.SnapTo(SpaceCoordinatesToVector(firstPlanet.PlanetData.spaceCoordinates));
				}
				// Runs after the index lookup so the projector starts on the same planet as the
				// camera.
				bossProjector.Configure(selectedPlanetIndex);

				StartCoroutine(AnimateIntro());
			}
		}

		protected override void OnGameDisconnected(SRRWGame game)
		{

		}

		// Private methods

		private Vector3 SpaceCoordinatesToVector(string[] spaceCoordinates)
		{
			// Parses the first three entries as x, y, z with the invariant culture, so "1.5"
			// always reads as 1.5 whatever the device locale. For example, {"1.5","-2","3"} gives
			// (1.5, -2, 3). A null array or fewer than three entries gives Vector3.zero, an entry
			// that fails to parse becomes 0 because TryParse writes 0 on failure, and extra
			// entries are ignored.
			Vector3 position = Vector3.zero;
			if (spaceCoordinates != null && spaceCoordinates.Length >= 3)
			{
				float.TryParse(spaceCoordinates[0], NumberStyles.Float, CultureInfo.InvariantCulture, out position.x);
				float.TryParse(spaceCoordinates[1], NumberStyles.Float, CultureInfo.InvariantCulture, out position.y);
				float.TryParse(spaceCoordinates[2], NumberStyles.Float, CultureInfo.InvariantCulture, out position.z);
			}
			return position;
		}

		private void CyclePlanet(int direction)
		{
			// Adding Count before the modulo keeps the result non-negative when stepping left.
			// With 4 planets at index 0 and direction -1: (0 - 1 + 4) % 4 = 3, so selection wraps
			// to the last planet.
			selectedPlanetIndex = (selectedPlanetIndex + direction + Game.CurrentPlanetSet.Planets.Count) % Game.CurrentPlanetSet.Planets.Count;

			// AnimateIntro calls this with 0 only to apply the wrap; no projector step, sound or
			// camera move happens.
			if (direction != 0)
			{
				if (direction < 0) bossProjector.SelectLeft();
				else if (direction > 0) bossProjector.SelectRight();

				// Stops a move still in progress so its trailing steps don't show panels for the
				// old target; the new AnimateMove hides and re-shows them itself.
				if (moveCoroutine != null)
				{
					StopCoroutine(moveCoroutine);
					moveCoroutine = null;
				}
				AudioController.Play(changeMission, 1f, false, AudioController.MixerGroup.UI);
				moveCoroutine = StartCoroutine(AnimateMove());
			}
		}

		/// <summary>
		/// Commits the highlighted planet to the game, then switches to mission selection, which
		/// resets the mission index and shows the first mission. Going back is not supported:
		/// LeavePlanet only logs a warning.
		/// </summary>
		private void GoToPlanet()
		{
			Planet selectedPlanet = Game.CurrentPlanetSet.Planets[selectedPlanetIndex];
			Game.SelectPlanet(selectedPlanet, false, null);
			State = new SelectingMissionState();
		}

		private void LeavePlanet()
		{
			Debug.LogWarning("Can't leave a planet after selecting it!");
		}

		private void CycleMission(int direction)
		{
			// Same wrap as CyclePlanet, over the selected planet's missions; needs a selected
			// planet with at least one mission.
			selectedMissionIndex = (selectedMissionIndex + direction + Game.CurrentPlanetSet.SelectedPlanet.Missions.Count) % Game.CurrentPlanetSet.SelectedPlanet.Missions.Count;
			ShowMissionDetails();
			ShowMissionName();
			AudioController.Play(changeMission, 1f, false, AudioController.MixerGroup.UI);
		}

		private void BeginMission()
		{
			StartCoroutine(AnimateOutro());
		}

		private void ShowMissionDetails()
		{
			// Hiding instantly (duration 0) before reconfiguring makes the panel animate in again
			// with the new content each time; the other Show helpers follow the same pattern.
			detailsPanel.SetVisible(false, 0f);
			detailsPanel.Configure(Game.CurrentPlanetSet.SelectedPlanet.Missions[selectedMissionIndex]);
			detailsPanel.SetVisible(true);
		}

		private void HideMissionDetails()
		{
			detailsPanel.SetVisible(false);
		}

		private void ShowBossPanel()
		{
			bossPanel.SetVisible(false, 0f);
			// Falls back to the highlighted planet while none is selected yet, so during planet
			// selection the panels follow the cursor.
			bossPanel.Configure(Game.CurrentPlanetSet.SelectedPlanet ?? Game.CurrentPlanetSet.Planets[selectedPlanetIndex]);
			bossPanel.SetVisible(true);
		}

		private void HideBossPanel()
		{
			bossPanel.SetVisible(false);
		}

		private void ShowPlanetDetails()
		{
			planetDetails.SetVisible(false, 0f);
			planetDetails.Configure(Game.CurrentPlanetSet.SelectedPlanet ?? Game.CurrentPlanetSet.Planets[selectedPlanetIndex]);
			planetDetails.SetVisible(true);
		}

		private void HidePlanetDetails()
		{
			planetDetails.SetVisible(false);
		}

		private void ShowMissionName()
		{
			missionName.SetVisible(false, 0f);
			missionName.Configure(Game.CurrentPlanetSet.SelectedPlanet.Missions[selectedMissionIndex]);
			missionName.SetVisible(true);
		}

		private void HideMissionName()
		{
			missionName.SetVisible(false);
		}

		/// <summary>
		/// Intro audio runs in parallel. After introDelay the boss projection plays its
		/// in-animation, then idles, and the rest of the UI appears. The state is chosen last so
		/// that input starts only once the UI is up: planet selection if no planet is selected yet,
		/// otherwise mission selection.
		/// </summary>
		private IEnumerator AnimateIntro()
		{
			StartCoroutine(PlayIntroAudio());
			yield return Tools.GetPooledWaitForSeconds(introDelay);
			bossProjection.SpriteAnimation = bossProjectionIn;
			bossProjection.gameObject.SetActive(true);
			// Waits for the in-animation's length, frame count divided by frames per second,
			// before switching to idle.
			yield return Tools.GetPooledWaitForSeconds(bossProjectionIn.frames.Count / bossProjectionIn.fps);
			bossProjection.SpriteAnimation = bossProjectionIdle;
			bossProjector.SetVisible(true);
			startButton.SetVisible(true);
			CyclePlanet(0);
			StartCoroutine(ShowPlanetProjection());
			ShowPlanetDetails();
			ShowBossPanel();
			reticle.SetVisible(true);
			if (Game.CurrentPlanetSet.SelectedPlanet == null)
			{
				State = new SelectingPlanetState();
			}
			else
			{
				State = new SelectingMissionState();
			}
		}

		/// <summary>
		/// Hides the planet UI, starts the camera turn and the turning sound, polls IsMoving once
		/// per frame, then restores the UI for the new planet. The previous turning sound is
		/// stopped first so overlapping moves don't stack sounds. Clearing moveCoroutine at the end
		/// tells CyclePlanet that no move is running.
		/// </summary>
		private IEnumerator AnimateMove()
		{
			reticle.SetVisible(false);
			HidePlanetDetails();
			HideBossPanel();
			StartCoroutine(HidePlanetProjection());
			Planet targetPlanet = Game.CurrentPlanetSet.Planets[selectedPlanetIndex];
			spaceCamera.MoveTo(SpaceCoordinatesToVector(targetPlanet.PlanetData.spaceCoordinates));
			AudioController.Stop(shipTurningAudio, 0f);
			shipTurningAudio = AudioController.Play(shipTurning, 0.3f, false, AudioController.MixerGroup.UIDucking);
			while (spaceCamera.IsMoving)
			{
				yield return null;
			}
			AudioController.Stop(shipTurningAudio, 0f);
			StartCoroutine(ShowPlanetProjection());
			ShowPlanetDetails();
			ShowBossPanel();
			reticle.SetVisible(true);
			moveCoroutine = null;
		}

		/// <summary>
		/// Entering WaitingForAnimationState first unsubscribes all input, so a second confirm
		/// cannot restart the outro or change the selection. It then waits for the camera, hides
		/// every panel, plays the boss out-animation, warps the camera and particles, waits
		/// outroDelay, and only then begins the selected mission and transitions scenes.
		/// </summary>
		private IEnumerator AnimateOutro()
		{
			State = new WaitingForAnimationState();
			startButton.SetVisible(false);
			while (spaceCamera.IsMoving)
			{
				yield return null;
			}
			yield return Tools.GetPooledWaitForSeconds(0.2f);
			StartCoroutine(PlayOutroAudio());
			reticle.SetVisible(false);
			HidePlanetDetails();
			HideBossPanel();
			StartCoroutine(HidePlanetProjection());
			HideMissionDetails();
			HideMissionName();
			bossProjector.SetVisible(false);
			bossProjection.SpriteAnimation = bossProjectionOut;
			yield return Tools.GetPooledWaitForSeconds(bossProjectionOut.frames.Count / bossProjectionOut.fps);
			bossProjection.gameObject.SetActive(false);
			spaceCamera.Warp();
			warp.Play();
			yield return Tools.GetPooledWaitForSeconds(outroDelay);
			Game.BeginMission(Game.CurrentPlanetSet.SelectedPlanet.Missions[selectedMissionIndex]);
			GameController.TransitionToGameScene(1f, sceneTransitionColor);
		}

		/// <summary>
		/// Plays clips in list order, each after its own delay counted from the previous clip.
		/// Delays of {0.5, 1.0} play the clips at 0.5 s and 1.5 s. PlayOutroAudio works the same
		/// way at a louder volume.
		/// </summary>
		private IEnumerator PlayIntroAudio()
		{
			for (int i = 0, imax = intro.Count; i < imax; i++)
			{
				yield return Tools.GetPooledWaitForSeconds(intro[i].delay);
				AudioController.Play(intro[i].audio, 0.3f, false, AudioController.MixerGroup.UIDucking);
			}			
		}

		private IEnumerator PlayOutroAudio()
		{
			for (int i = 0, imax = outro.Count; i < imax; i++)
			{
				yield return Tools.GetPooledWaitForSeconds(outro[i].delay);
				AudioController.Play(outro[i].audio, 0.8f, false, AudioController.MixerGroup.UIDucking);
			}
		}

		private IEnumerator ShowPlanetProjection()
		{
			// Does nothing if the projection is already active, so repeated calls don't restart
			// the in-animation; HidePlanetProjection likewise acts only when active and
			// deactivates the object after the out-animation.
			if (!planetProjection.gameObject.activeSelf)
			{
				planetProjection.SpriteAnimation = planetProjectionIn;
				planetProjection.gameObject.SetActive(true);
				AudioController.Play(targetPlanet, 0.8f, false, AudioController.MixerGroup.UI);
				yield return Tools.GetPooledWaitForSeconds(planetProjectionIn.frames.Count / planetProjectionIn.fps);
				planetProjection.SpriteAnimation = planetProjectionIdle;
			}
		}

		private IEnumerator HidePlanetProjection()
		{
			if (planetProjection.gameObject.activeSelf)
			{
				planetProjection.SpriteAnimation = planetProjectionOut;
				yield return Tools.GetPooledWaitForSeconds(planetProjectionOut.frames.Count / planetProjectionOut.fps);
				planetProjection.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// All hooks default to no-ops, so a state ignores any input it does not override.
		/// </summary>
		private abstract class MissionSelectionState
		{
			internal MissionSelectionControllerNew missionSelectionController = null;

			public virtual void OnEnter() { }
			public virtual void OnExit() { }
			public virtual void NavigateLeft() { }
			public virtual void NavigateRight() { }
		}

		private class SelectingMissionState : MissionSelectionState
		{
			/// <summary>
			/// Turns on the input listener and subscribes handlers; OnExit removes exactly the same
			/// set, so re-entering never double-subscribes. Resetting the mission index to 0 makes
			/// every entry start on the first mission.
			/// </summary>
			public override void OnEnter()
			{
				missionSelectionController.GameController.ToggleMissionSelectionInputListener(true);
				missionSelectionController.inputListener.OnDirectionalInput += OnDirectionalInput;
				missionSelectionController.inputListener.OnConfirm += OnConfirm;
				missionSelectionController.inputListener.OnBack += OnBack;
				missionSelectionController.startButton.OnSelected += OnStartButtonClicked;
				missionSelectionController.selectedMissionIndex = 0;
				missionSelectionController.ShowMissionDetails();
				missionSelectionController.ShowMissionName();
			}

			public override void OnExit()
			{
				missionSelectionController.GameController.ToggleMissionSelectionInputListener(false);
				missionSelectionController.inputListener.OnDirectionalInput -= OnDirectionalInput;
				missionSelectionController.inputListener.OnConfirm -= OnConfirm;
				missionSelectionController.inputListener.OnBack -= OnBack;
				missionSelectionController.startButton.OnSelected -= OnStartButtonClicked;
				missionSelectionController.HideMissionDetails();
				missionSelectionController.HideMissionName();
			}

			public override void NavigateLeft()
			{
				missionSelectionController.CycleMission(-1);
			}

			public override void NavigateRight()
			{
				missionSelectionController.CycleMission(1);
			}

			private void OnDirectionalInput(Vector2 direction)
			{
				// Only the horizontal sign matters: any positive x steps right and any negative x
				// steps left, whatever the magnitude. Vertical input is ignored.
				if (Mathf.Abs(direction.x) > float.Epsilon)
				{
					missionSelectionController.CycleMission(direction.x > 0f ? 1 : -1);
				}
			}

			private void OnConfirm() { missionSelectionController.BeginMission(); }
			private void OnBack() { missionSelectionController.LeavePlanet(); }
			/// <summary>
			/// OnSelected also reports without a click; only clicked == true starts the mission.
			/// </summary>
			private void OnStartButtonClicked(NavigableButton button, bool clicked) { if (clicked) missionSelectionController.BeginMission(); }
		}

		private class SelectingPlanetState : MissionSelectionState
		{
			/// <summary>
			/// Unlike the mission state, this state does not subscribe OnBack, so back input does
			/// nothing while choosing a planet.
			/// </summary>
			public override void OnEnter()
			{
				missionSelectionController.GameController.ToggleMissionSelectionInputListener(true);
				missionSelectionController.inputListener.OnDirectionalInput += OnDirectionalInput;
				missionSelectionController.inputListener.OnConfirm += OnConfirm;
				missionSelectionController.startButton.OnSelected += OnStartButtonClicked;
			}

			public override void OnExit()
			{
				missionSelectionController.GameController.ToggleMissionSelectionInputListener(false);
				missionSelectionController.inputListener.OnDirectionalInput -= OnDirectionalInput;
				missionSelectionController.inputListener.OnConfirm -= OnConfirm;
				missionSelectionController.startButton.OnSelected -= OnStartButtonClicked;
			}

			public override void NavigateLeft()
			{
				missionSelectionController.CyclePlanet(-1);
			}

			public override void NavigateRight()
			{
				missionSelectionController.CyclePlanet(1);
			}
			private void OnDirectionalInput(Vector2 direction)
			{
				if (Mathf.Abs(direction.x) > float.Epsilon)
				{
					missionSelectionController.CyclePlanet(direction.x > 0f ? 1 : -1);
				}
			}
			private void OnConfirm() { missionSelectionController.GoToPlanet(); }
			private void OnStartButtonClicked(NavigableButton button, bool clicked) { if (clicked) missionSelectionController.GoToPlanet(); }
		}

		/// <summary>
		/// Overrides nothing, so while it is current, navigation and confirm input have no effect.
		/// </summary>
		private class WaitingForAnimationState :	MissionSelectionState { }
	}
}
