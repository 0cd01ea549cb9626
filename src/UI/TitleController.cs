/*
 * Runs the title screen as a state machine. The controller holds one current TitleScreenState,
 * passes each frame's Update to it, and swaps states through GoToState, which exits the old state
 * before entering the new one. Each nested state subscribes to input-listener, button and panel
 * events in Enter and unsubscribes them in Exit. Fades, video waits and timers run as coroutines
 * started on the controller. From the initialize state the flow goes through the intro video or
 * start prompt to the top menu, then on to save slots, options, credits, update notes or a
 * confirmation dialog. A game starts either by loading a slot's save file or by preparing a new
 * game on a worker task, which is then handed to GameController.StartGame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Peltetix.SRRW.UI.ControllerSupport;
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Platform.Switch;
using Peltetix.SRRW.UI;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Controls the logic for the title screen.
    /// </summary>
    public class TitleController : GameMonoBehaviour
    {
		#region Fields

		/// <summary>
		/// Passed unchanged to every new-game and load path (debug starts, save-slot starts and
		/// TitleScreenLoadGameState).
		/// </summary>
		[SerializeField]
		private MapMetaData mapMetaData;
		[SerializeField]
		private TitleInputListener inputListener;

		/// <summary>
		/// When enableDemoMode is on, initialization goes straight to the top menu, the start-demo
		/// button is shown, and the idle video loops and is left only by player input.
		/// </summary>
		[Header("Demo Mode")]
		[SerializeField]
		private bool enableDemoMode;
		[SerializeField]
		private NavigableButton startDemoButton;

		[Header("Level")]
		[SerializeField]
		private LevelComposition level;

		/// <summary>
		/// startingCam is active while the menus are shown. The start-new-game and load-game
		/// sequences switch to transitionOnStartCam about 0.9 s into their timeline.
		/// </summary>
		[Header("Cameras")]
		[SerializeField]
		private WorldCameraController2DX startingCam;
		[SerializeField]
		private WorldCameraController2DX transitionOnStartCam;

		/// <summary>
		/// splashOverlay is the black backdrop behind the splash sequence. splashScreens are faded
		/// in and out one after another in list order by TitleScreenSplashScreensState.
		/// </summary>
		[Header("Splash Screens")]
		[SerializeField]
		private Image splashOverlay;
		[SerializeField]
		private List<CanvasGroup> splashScreens;

		[Header("Company Logos")]
		[SerializeField]
		private AnimatingPanel companyLogos;

		/// <summary>
		/// Each cinematic state enables its own player's GameObject and polls isPlaying to detect
		/// the end of the video. The skip button is shared by the anime and intro cinematic states.
		/// </summary>
		[Header("Video Players")]
		[SerializeField]
		private VideoPlayer videoPlayerAnimeTrailer;
		[SerializeField]
		private VideoPlayer videoPlayerIntro;
		[SerializeField]
		private VideoPlayer videoPlayerTitleIdle;
		[SerializeField]
		private SwitchVideoController switchVideoController;
		[SerializeField]
		private NavigableButton videoPlayerSkipButton;

		[Header("Start Prompt")]
		[SerializeField]
		private StartGamePromptPanel startPromptPanel;

		[Header("Top Menu Buttons")]
		[SerializeField]
		private TitleTopMenuButtons topMenuButtons;

		[Header("Save Slots")]
		[SerializeField]
		private TitleSaveSlotPanel saveSlotPanel;
		[SerializeField]
		private NavigableButtonGroupCollection buttonCollection;
		[SerializeField]
		private SimpleDialogPopup systemDialog;

		[Header("Credits")]
		[SerializeField]
		private CreditsPanel creditsPanel;

		[Header("Update Notes")]
		[SerializeField]
		private UpdateNotesPanel updateNotesPanel;
		[SerializeField]
		private UpdateNotesPanelButton updateNotesPanelButton;

		[Header("Version")]
		[SerializeField]
		private TextMeshProUGUI versionText;

		[Header("Debug")]
		[SerializeField]
		private GameObject debugButtonsRoot;
		[SerializeField]
		private NavigableButton skipToRebelBaseButton;
		[SerializeField]
		private NavigableButton testModeButton;
		[SerializeField]
		private NavigableButton levelTesterButton;
		[SerializeField]
		private NavigableButton missionSelectButton;

		/// <summary>
		/// The single current state. Only GoToState assigns it, and Update forwards to it while it
		/// is non-null.
		/// </summary>
		private TitleScreenState state;

		#endregion

		#region Events

		/// <summary>
		/// Starts as an empty delegate, so SkipCurrentSplashScreen can invoke it with no null check
		/// even when no splash state is subscribed.
		/// </summary>
		public event Action OnSkipSplashScreenButtonPressed = () => { };

		#endregion

		#region Event Functions

		/// <summary>
		/// Entering the initialize state here already triggers a nested transition to the top menu,
		/// the start prompt or the anime cinematic before the debug buttons are wired below.
		/// </summary>
		private void Awake()
		{
			GoToState(new TitleScreenInitializeState(this));

			ShowDebugButtons(false);
			// Each debug button acts on becoming selected and first deselects itself, so it can
			// fire again later and does not stay in a selected look after the scene or state
			// changes.
			skipToRebelBaseButton.OnSelected += (button, isSelected) =>
			{
				if (isSelected)
				{
					button.Select(false);
					StartWithSkipToRebelBase();
				}
			};

			testModeButton.OnSelected += (button, isSelected) =>
			{
				if (isSelected)
				{
					button.Select(false);
					StartTestingMode();
				}
			};

			levelTesterButton.OnSelected += (button, isSelected) =>
			{
				if (isSelected)
				{
					button.Select(false);
					GameController.TransitionToLevelTesterScene();
				}
			};

			missionSelectButton.OnSelected += (button, isSelected) =>
			{
				if (isSelected)
				{
					button.Select(false);
					GameController.TransitionToMissionSelectionScene();
				}
			};

			versionText.text = "1.3.1.0";
		}

		/// <summary>
		/// Forwards the frame time to the current state. The base state uses this tick to reset its
		/// idle timers when the mouse moves.
		/// </summary>
		private void Update()
		{
			if (state != null)
			{
				state.Update(Time.deltaTime);
			}
		}

		
		#endregion

		#region Public Functions

		/// <summary>
		/// Deletes the slot's save file. The delete-confirmation state calls this before it
		/// rebuilds the save-slot state.
		/// </summary>
		public void SlotDeleted(int slotIndex)
		{
			DeleteGameInSlot(slotIndex);
		}

		/// <summary>
		/// Raises OnSkipSplashScreenButtonPressed. Only TitleScreenSplashScreensState listens to
		/// it, and only between its Enter and Exit.
		/// </summary>
		public void SkipCurrentSplashScreen()
		{
			OnSkipSplashScreenButtonPressed();
		}

		public void ShowDebugButtons(bool doShow)
		{
			debugButtonsRoot.SetActive(doShow);
		}

		public void OpenBrowserToDiscord()
		{
			Application.OpenURL("https://discord.com/invite/examplestudio");
		}

		public void OpenBrowserToTwitter()
		{
			Application.OpenURL("https://twitter.com/examplegame");
		}

		#endregion

		#region Private Functions

		/// <summary>
		/// Walks the panel's slots in order and gives each its index (0, 1, 2 ...). The index picks
		/// the save file, and a slot shows in-progress data only when that file exists.
		/// </summary>
		private void UpdateSaveSlotPanel()
		{
			int slotIndex = 0;
			foreach (TitleSaveSlot slot in saveSlotPanel.GetSlots())
			{
				if (HasGameInSlot(slotIndex, out string name))
				{
					PlayerProfile.GetSaveSlotInfo(slotIndex, out TimeSpan playTime, out int currentLevel, out DateTime timestamp);
					// The localized "saveSlotName" format receives the one-based number. Slot
					// index 0 fills its {0} placeholder with 1.
					slot.UpdateViewForGameInProgress(slotIndex, String.Format(GameController.GetUIString("saveSlotName"), slotIndex + 1), playTime, timestamp, currentLevel);
				}
				else
				{
					// An empty slot gets the new-game label. The tutorial flag from the profile
					// lets the slot view set its tutorial option.
					slot.UpdateViewForNewGame(slotIndex, GameController.GetUIString("titleScreenSaveSlotNewGameLabel"), PlayerProfile.HasCompletedTutorial());
				}

				slotIndex++;
			}
		}

		/// <summary>
		/// Convenience overload for callers that only need the existence check.
		/// </summary>
		private bool HasGameInSlot(int slotIndex)
		{
			return HasGameInSlot(slotIndex, out string name);
		}

		/// <summary>
		/// A slot counts as occupied only when GameController gives it a non-empty filename and a
		/// file exists at the matching save path. Otherwise name is null and the result is false.
		/// </summary>
		private bool HasGameInSlot(int slotIndex, out string name)
		{
			string slotFilename = GameController.GetSlotFilename(slotIndex);
			if (!String.IsNullOrEmpty(slotFilename) && PlatformFileSystem.Exists(GameController.GetSavePath(slotFilename)))
			{
				name = GetSlotGameName(slotIndex);
				return true;
			}
			else
			{
				name = null;
				return false;
			}
		}

		/// <summary>
		/// Debug entry: starts the same hide-menus sequence as a normal new game, but with the
		/// SkipToRebelBase game type and no slot name or filename.
		/// </summary>
		private void StartWithSkipToRebelBase()
		{
			GoToState(new TitleScreenStartNewGameState(this, GameController.GameData, mapMetaData, GameController.NewGameType.SkipToRebelBase));
		}

		/// <summary>
		/// Debug entry: like StartWithSkipToRebelBase but with the Testing game type.
		/// </summary>
		private void StartTestingMode()
		{
			GoToState(new TitleScreenStartNewGameState(this, GameController.GameData, mapMetaData, GameController.NewGameType.Testing));
		}

		/// <summary>
		/// Resolves the slot's filename and save path the same way HasGameInSlot does, then deletes
		/// that file through the platform file system.
		/// </summary>
		private void DeleteGameInSlot(int slotIndex)
		{
			string slotFilename = GameController.GetSlotFilename(slotIndex);
			PlatformFileSystem.Delete(GameController.GetSavePath(slotFilename));
		}

		/// <summary>
		/// Fixed, non-localized name stored with a new game, e.g. slot index 2 gives "Saved Game
		/// 3".
		/// </summary>
		private string GetSlotGameName(int slotIndex)
		{
			return String.Format("Saved Game {0}", slotIndex + 1);
		}
		#endregion

		/// <summary>
		/// Order matters: the old state's Exit runs first so its event handlers are removed before
		/// the next state subscribes its own. A state may call GoToState from inside its Enter; the
		/// nested call exits that state and enters the newer one, and when the outer call resumes,
		/// Process runs on whatever state is current by then.
		/// </summary>
		private void GoToState(TitleScreenState next)
		{
			if (state != null)
			{
				state.Exit();
			}
			state = next;
			if (state != null)
			{
				state.Enter();
				state.Process();
			}
		}

		#region States

		// Intro animation cinematic
		private class TitleScreenAnimeCinematicState : TitleScreenState
		{
			/// <summary>
			/// The coroutines are kept so Exit can stop the video wait and prompt-hiding loop. The
			/// state is not a MonoBehaviour, so every coroutine runs on the controller.
			/// </summary>
			private Coroutine introCoroutine;
			private Coroutine videoCoroutine;
			private Coroutine hideSkipPromptCoroutine;
			private float fadeInTime;
			/// <summary>
			/// Set at the start of Exit so that a late Done, from the video ending or the skip
			/// button, cannot start a second transition.
			/// </summary>
			private bool isExiting;
			/// <summary>
			/// Time.time at which the skip prompt was last shown without a hold in progress, or -1
			/// when no hide is pending.
			/// </summary>
			private float hideSkipPromptTimer = -1;

			/// <summary>
			/// fadeInTime defaults to 0 for the first-launch play. The start prompt's back action
			/// passes 0.5 s.
			/// </summary>
			public TitleScreenAnimeCinematicState(TitleController controller, float fadeInTime = 0) : base(controller)
			{
				this.fadeInTime = fadeInTime;
			}

			public override void Enter()
			{
				base.Enter();

				introCoroutine = controller.StartCoroutine(DoIntro());
			}

			/// <summary>
			/// Wires input first, then blocks UI input, fades music and fades the screen to black.
			/// Only then does it start the end-of-video watcher, route video audio and enable the
			/// player, and it finally clears the black overlay at once.
			/// </summary>
			private IEnumerator DoIntro()
			{
				// Events
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnSkipVideoButtonDown += InputListener_OnSkipVideoButtonDown;
				controller.inputListener.OnSkipVideoButtonUp += InputListener_OnSkipVideoButtonUp;

				controller.videoPlayerSkipButton.OnSelected += VideoPlayerSkipButton_OnSelected;
				// Holding the skip input fills the button for 0.5 s before it counts as selected.
				controller.videoPlayerSkipButton.FillToSelectTime = 0.5f;
				controller.videoPlayerSkipButton.ConfigureInputIcon(controller.inputListener, "SkipVideo");
				controller.videoPlayerSkipButton.SetVisible(false);
				hideSkipPromptCoroutine = controller.StartCoroutine(DoHideSkipPrompt());

				// Turns off normal UI input for the whole cinematic. Exit turns it back on.
				controller.inputListener.IsUIActive = false;

				controller.MusicController.StopMusic(0.5f);
				yield return controller.GameController.ScreenTransitionController.FadeToColourIn(fadeInTime, Color.black);
				videoCoroutine = controller.StartCoroutine(WaitForVideo());

				// When an AudioController exists, the trailer's first audio track plays through
				// its VideoAudioSource; otherwise the player keeps its configured output.
				if (controller.AudioController != null)
				{
					controller.videoPlayerAnimeTrailer.audioOutputMode = VideoAudioOutputMode.AudioSource;
					controller.videoPlayerAnimeTrailer.SetTargetAudioSource((ushort)0, controller.AudioController.VideoAudioSource);
				}
				controller.videoPlayerAnimeTrailer.gameObject.SetActive(true);

				yield return controller.GameController.ScreenTransitionController.FadeToColourOut(0, Color.black);

				yield return null;
			}

			/// <summary>
			/// Unsubscribes everything Enter and DoIntro subscribed and stops the watcher
			/// coroutines. DoFadeOut then hides the video behind a short black fade while the next
			/// state is already current.
			/// </summary>
			public override void Exit()
			{
				// Set before any teardown so a re-entrant Done during Exit returns at once.
				isExiting = true;

				base.Exit();

				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnSkipVideoButtonDown -= InputListener_OnSkipVideoButtonDown;
				controller.inputListener.OnSkipVideoButtonUp -= InputListener_OnSkipVideoButtonUp;

				controller.videoPlayerSkipButton.OnSelected -= VideoPlayerSkipButton_OnSelected;

				if (videoCoroutine != null)
				{
					controller.StopCoroutine(videoCoroutine);
				}

				if (hideSkipPromptCoroutine != null)
				{
					controller.StopCoroutine(hideSkipPromptCoroutine);
				}
				controller.videoPlayerSkipButton.SetVisible(false);

				controller.StartCoroutine(DoFadeOut());
				controller.inputListener.IsUIActive = true;
			}

			/// <summary>
			/// While the skip input is held the prompt stays visible and filling, and the -1
			/// disarms the auto-hide.
			/// </summary>
			private void InputListener_OnSkipVideoButtonDown()
			{
				controller.videoPlayerSkipButton.SetVisible(true);
				controller.videoPlayerSkipButton.StartFillToSelect();
				hideSkipPromptTimer = -1;
			}

			/// <summary>
			/// Releasing cancels the fill and starts the 3 s countdown after which DoHideSkipPrompt
			/// hides the prompt again.
			/// </summary>
			private void InputListener_OnSkipVideoButtonUp()
			{
				controller.videoPlayerSkipButton.StopFillToSelect();
				hideSkipPromptTimer = Time.time;
			}

			/// <summary>
			/// Any non-zero stick or arrow input reveals the skip prompt, so the player can see how
			/// to skip, and starts the same 3 s hide countdown.
			/// </summary>
			private void OnDirectionalInput(Vector2 input)
			{
				if (input != Vector2.zero)
				{
					controller.videoPlayerSkipButton.SetVisible(true);
					hideSkipPromptTimer = Time.time;
				}
			}

			/// <summary>
			/// Fires once the hold fill completes; only the selected edge ends the cinematic.
			/// </summary>
			private void VideoPlayerSkipButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					Done();
				}
			}

			/// <summary>
			/// Waits first for playback to begin and then for it to stop. Checking only for "not
			/// playing" would end the state in the frames before the freshly enabled player starts.
			/// </summary>
			private IEnumerator WaitForVideo()
			{
				while (!controller.videoPlayerAnimeTrailer.isPlaying)
				{
					yield return null;
				}
				while (controller.videoPlayerAnimeTrailer.isPlaying)
				{
					yield return null;
				}
				Done();
			}

			/// <summary>
			/// Leads to the start prompt. The isExiting guard lets the video end and the skip
			/// button race without doing a double transition.
			/// </summary>
			private void Done()
			{
				if (isExiting)
				{
					return;
				}
				controller.GoToState(new TitleScreenStartPromptState(controller));
			}

			/// <summary>
			/// Fades to black over 0.2 s, stops and hides the trailer, then fades back in over 0.5
			/// s. The video is therefore never seen cut off mid-frame.
			/// </summary>
			private IEnumerator DoFadeOut()
			{
				yield return controller.GameController.ScreenTransitionController.FadeToColourIn(0.2f, Color.black);
				controller.videoPlayerAnimeTrailer.Stop();
				controller.videoPlayerAnimeTrailer.gameObject.SetActive(false);
				yield return controller.GameController.ScreenTransitionController.FadeToColourOut(0.5f, Color.black);
			}

			/// <summary>
			/// Polls every frame. For example, a release at Time.time = 12.0 hides the prompt on
			/// the first frame after 15.0 and resets the timer to -1. The "&gt; 0" test means the
			/// -1 sentinel never triggers a hide.
			/// </summary>
			private IEnumerator DoHideSkipPrompt()
			{
				while (true)
				{
					if (hideSkipPromptTimer > 0 && Time.time - hideSkipPromptTimer > 3)
					{
						controller.videoPlayerSkipButton.SetVisible(false);
						hideSkipPromptTimer = -1;
					}
					yield return null;
				}
			}
		}

		// Bypass introduction movie and start game
		private class TitleScreenBypassIntroCinematicState : TitleScreenState
		{
			/// <summary>
			/// game stays null until the worker task started by the constructor finishes.
			/// </summary>
			private float fadeInTime;
			private SRRWGame game;

			/// <summary>
			/// Preparation starts as soon as the state is constructed, before GoToState enters it,
			/// so the fade-out runs in parallel with the work.
			/// </summary>
			public TitleScreenBypassIntroCinematicState(TitleController controller, float fadeInTime, GameData gameData, MapMetaData mapMetaData, GameController.NewGameType newGameType, string gameName = null, string gameFilename = null) : base(controller)
			{
				this.fadeInTime = fadeInTime;
				PrepareNewGameAsync(gameData, mapMetaData, newGameType, gameName, gameFilename);
			}

			public override void Enter()
			{
				controller.StartCoroutine(DoStartGame());
			}

			/// <summary>
			/// Blocks UI input, fades music and screen to black, then polls once per frame until
			/// the prepared game has been assigned, and hands it to GameController.StartGame.
			/// </summary>
			private IEnumerator DoStartGame()
			{
				controller.inputListener.IsUIActive = false;

				controller.MusicController.StopMusic(0.5f);
				yield return controller.GameController.ScreenTransitionController.FadeToColourIn(fadeInTime, Color.black);

				// Wait for game to finish preparing
				while (game == null)
				{
					yield return null;
				}

				controller.GameController.StartGame(game);
			}

			/// <summary>
			/// GameController.PrepareNewGame runs on a thread-pool thread through Task.Run. Its
			/// result is assigned to game when the await resumes, and DoStartGame's per-frame poll
			/// sees it.
			/// </summary>
			private async void PrepareNewGameAsync(GameData gameData, MapMetaData mapMetaData, GameController.NewGameType newGameType, string name, string filename)
			{
				game = await Task.Run(() => { return GameController.PrepareNewGame(gameData, mapMetaData, newGameType, name, filename); });
			}
		}

		// Confirm if a player wants to abort their current mission
		private class TitleScreenConfirmAbandonMissionState : TitleScreenState
		{
		
			/// <summary>
			/// returnState is normally the save-slot state that opened this dialog, and that same
			/// instance is entered again when the dialog closes.
			/// </summary>
			TitleScreenState returnState;
			NavigableButton toggleButton;

			/// <summary>
			/// Storing slotIndex in the save-slot state makes it highlight the same slot again when
			/// a controller scheme is in use.
			/// </summary>
			public TitleScreenConfirmAbandonMissionState(TitleController controller, NavigableButton toggleButton, int slotIndex, TitleScreenState returnState) : base(controller)
			{
				this.toggleButton = toggleButton;
				this.returnState = returnState;
				if (returnState is TitleScreenSelectSaveSlotState)
				{
					(returnState as TitleScreenSelectSaveSlotState).startingHighlightedSlot = slotIndex;
				}
			}

			/// <summary>
			/// Shares the dialog setup of the other confirmation states: route input to the system
			/// dialog's buttons, fill it with localized text, then show it.
			/// </summary>
			public override void Enter()
			{
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnConfirm += OnConfirm;
				controller.inputListener.OnBack += OnBack;

				controller.systemDialog.OnOption1Selected += DialogPopup_OnOption1Selected;
				controller.systemDialog.OnOption2Selected += DialogPopup_OnOption2Selected;

				string title = controller.GameController.GetUIString("titleScreenAbandonMissionPopupTitle");
				string message = controller.GameController.GetUIString("titleScreenAbandonMissionPopupMessage");
				string option1 = controller.GameController.GetUIString("titleScreenAbandonMissionPopupOptionYes");
				string option2 = controller.GameController.GetUIString("titleScreenAbandonMissionPopupOptionNo");

				controller.systemDialog.ConfigureAndShow(title, message, option1, option2);

				// With gamepad-style input the right, "No", option starts highlighted; mouse users
				// get no default highlight.
				if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					controller.systemDialog.HighlightRightButton();
				}
			}

			/// <summary>
			/// The dialog hides with a 0.3 s animation while the next state is already entered.
			/// </summary>
			public override void Exit()
			{
				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;

				controller.systemDialog.OnOption1Selected -= DialogPopup_OnOption1Selected;
				controller.systemDialog.OnOption2Selected -= DialogPopup_OnOption2Selected;

				controller.systemDialog.SetVisible(false, 0.3f);
			}

			private void OnDirectionalInput(Vector2 input)
			{
				controller.systemDialog.ButtonGroup.NavigateTowards(input);
			}

			private void OnConfirm()
			{
				controller.systemDialog.ButtonGroup.SelectHighlightedButton();
			}

			/// <summary>
			/// Back counts as picking the right, "No", option, so it goes through the same handler
			/// as pressing it.
			/// </summary>
			private void OnBack()
			{
				controller.systemDialog.SelectRightButton();
			}

			/// <summary>
			/// "Yes" leaves the abandon-mission toggle selected and returns to the save slots.
			/// </summary>
			private void DialogPopup_OnOption1Selected()
			{
				controller.GoToState(returnState);
			}

			/// <summary>
			/// "No" turns the toggle back off before returning.
			/// </summary>
			private void DialogPopup_OnOption2Selected()
			{
				toggleButton.Select(false);
				controller.GoToState(returnState);
			}
		}

		// Delete save data confirmation
		private class TitleScreenConfirmDeleteState : TitleScreenState
		{
			/// <summary>
			/// The slot whose save is offered for deletion; it is also the slot highlighted again
			/// afterwards.
			/// </summary>
			private int slotIndex;

			public TitleScreenConfirmDeleteState(TitleController controller, int slotIndex) : base(controller)
			{
				this.slotIndex = slotIndex;
			}

			public override void Enter()
			{
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnConfirm += OnConfirm;
				controller.inputListener.OnBack += OnBack;

				controller.systemDialog.OnOption1Selected += DialogPopup_OnOption1Selected;
				controller.systemDialog.OnOption2Selected += DialogPopup_OnOption2Selected;

				string title = controller.GameController.GetUIString("titleScreenConfirmSaveDeletePopupTitle");
				string message = controller.GameController.GetUIString("titleScreenConfirmSaveDeletePopupMessage");
				string option1 = controller.GameController.GetUIString("titleScreenConfirmSaveDeletePopupOptionYes");
				string option2 = controller.GameController.GetUIString("titleScreenConfirmSaveDeletePopupOptionNo");

				controller.systemDialog.ConfigureAndShow(title, message, option1, option2);

				if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					controller.systemDialog.HighlightRightButton();
				}
			}

			public override void Exit()
			{
				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;

				controller.systemDialog.OnOption1Selected -= DialogPopup_OnOption1Selected;
				controller.systemDialog.OnOption2Selected -= DialogPopup_OnOption2Selected;

				controller.systemDialog.SetVisible(false, 0.3f);
			}

			private void OnDirectionalInput(Vector2 input)
			{
				controller.systemDialog.ButtonGroup.NavigateTowards(input);
			}

			private void OnConfirm()
			{
				controller.systemDialog.ButtonGroup.SelectHighlightedButton();
			}

			private void OnBack()
			{
				controller.systemDialog.SelectRightButton();
			}

			/// <summary>
			/// "Yes" deletes the save file, then enters a fresh save-slot state that rereads every
			/// slot and highlights this one.
			/// </summary>
			private void DialogPopup_OnOption1Selected()
			{
				controller.SlotDeleted(slotIndex);
				controller.GoToState(new TitleScreenSelectSaveSlotState(controller, slotIndex));
			}

			/// <summary>
			/// "No" rebuilds the save-slot view without deleting and highlights the same slot.
			/// </summary>
			private void DialogPopup_OnOption2Selected()
			{
				controller.GoToState(new TitleScreenSelectSaveSlotState(controller, slotIndex));
			}
		}

		// Confirm if a player wants to exit the game
		private class TitleScreenConfirmExitToDesktopState : TitleScreenState
		{
			TitleScreenState returnState;

			/// <summary>
			/// returnState is the state that raised the exit request. The top menu passes a fresh
			/// top-menu state that highlights the exit button.
			/// </summary>
			public TitleScreenConfirmExitToDesktopState(TitleController controller, TitleScreenState returnState) : base(controller)
			{
				this.returnState = returnState;
			}

			public override void Enter()
			{
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnConfirm += OnConfirm;
				controller.inputListener.OnBack += OnBack;

				controller.systemDialog.OnOption1Selected += DialogPopup_OnOption1Selected;
				controller.systemDialog.OnOption2Selected += DialogPopup_OnOption2Selected;

				string title = controller.GameController.GetUIString("titleScreenConfirmExitToDesktopPopupTitle");
				string message = controller.GameController.GetUIString("titleScreenConfirmExitToDesktopPopupMessage");
				string option1 = controller.GameController.GetUIString("titleScreenConfirmExitToDesktopPopupOptionYes");
				string option2 = controller.GameController.GetUIString("titleScreenConfirmExitToDesktopPopupOptionNo");

				controller.systemDialog.ConfigureAndShow(title, message, option1, option2);

				if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					controller.systemDialog.HighlightRightButton();
				}
			}

			public override void Exit()
			{
				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;

				controller.systemDialog.OnOption1Selected -= DialogPopup_OnOption1Selected;
				controller.systemDialog.OnOption2Selected -= DialogPopup_OnOption2Selected;

				controller.systemDialog.SetVisible(false, 0.3f);
			}

			private void OnDirectionalInput(Vector2 input)
			{
				controller.systemDialog.ButtonGroup.NavigateTowards(input);
			}

			private void OnConfirm()
			{
				controller.systemDialog.ButtonGroup.SelectHighlightedButton();
			}

			private void OnBack()
			{
				controller.systemDialog.SelectRightButton();
			}

			/// <summary>
			/// "Yes" quits the application directly; no state change follows.
			/// </summary>
			private void DialogPopup_OnOption1Selected()
			{
				Application.Quit();
			}

			private void DialogPopup_OnOption2Selected()
			{
				controller.GoToState(returnState);
			}
		}

		// Confirm if player wants to toggle tutorial. It modifies game rules
		private class TitleScreenConfirmToggleTutorialState : TitleScreenState
		{


			TitleScreenState returnState;
			NavigableButton toggleButton;

			/// <summary>
			/// Opened when the tutorial toggle is turned off. Like the abandon-mission dialog, it
			/// points the returning save-slot state at this slot.
			/// </summary>
			public TitleScreenConfirmToggleTutorialState(TitleController controller, NavigableButton toggleButton, int slotIndex, TitleScreenState returnState) : base(controller)
			{
				this.toggleButton = toggleButton;
				this.returnState = returnState;
				if (returnState is TitleScreenSelectSaveSlotState)
				{
					(returnState as TitleScreenSelectSaveSlotState).startingHighlightedSlot = slotIndex;
				}
			}

			public override void Enter()
			{
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnConfirm += OnConfirm;
				controller.inputListener.OnBack += OnBack;

				controller.systemDialog.OnOption1Selected += DialogPopup_OnOption1Selected;
				controller.systemDialog.OnOption2Selected += DialogPopup_OnOption2Selected;

				string title = controller.GameController.GetUIString("titleScreenConfirmToggleTutorialPopupTitle");
				string message = controller.GameController.GetUIString("titleScreenConfirmToggleTutorialPopupMessage");
				string option1 = controller.GameController.GetUIString("titleScreenConfirmToggleTutorialPopupOptionYes");
				string option2 = controller.GameController.GetUIString("titleScreenConfirmToggleTutorialPopupOptionNo");

				controller.systemDialog.ConfigureAndShow(title, message, option1, option2);

				if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					controller.systemDialog.HighlightRightButton();
				}
			}

			public override void Exit()
			{
				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;

				controller.systemDialog.OnOption1Selected -= DialogPopup_OnOption1Selected;
				controller.systemDialog.OnOption2Selected -= DialogPopup_OnOption2Selected;

				controller.systemDialog.SetVisible(false, 0.3f);
			}

			private void OnDirectionalInput(Vector2 input)
			{
				controller.systemDialog.ButtonGroup.NavigateTowards(input);
			}

			private void OnConfirm()
			{
				controller.systemDialog.ButtonGroup.SelectHighlightedButton();
			}

			private void OnBack()
			{
				controller.systemDialog.SelectRightButton();
			}

			/// <summary>
			/// "Yes" confirms turning the tutorial off and keeps the toggle deselected.
			/// </summary>
			private void DialogPopup_OnOption1Selected()
			{
				toggleButton.Select(false);
				controller.GoToState(returnState);
			}

			/// <summary>
			/// "No" reselects the toggle, which restores the tutorial option.
			/// </summary>
			private void DialogPopup_OnOption2Selected()
			{
				toggleButton.Select(true);
				controller.GoToState(returnState);
			}
		}

		// Game credits state
		private class TitleScreenCreditsState : TitleScreenState
		{
			/// <summary>
			/// Confirm and back both leave the credits. Directional input scrolls the credits view
			/// instead of moving a button highlight.
			/// </summary>
			public TitleScreenCreditsState(TitleController controller) : base(controller)
			{
			}

			public override void Enter()
			{
				controller.inputListener.OnConfirm += OnConfirm;
				controller.inputListener.OnBack += OnBack;
				controller.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;

				controller.creditsPanel.BackButton.OnSelected += BackButton_OnSelected;
				controller.creditsPanel.TwitterButton.OnSelected += TwitterButton_OnSelected;
				controller.creditsPanel.DiscordButton.OnSelected += DiscordButton_OnSelected;

				// Directional input repeats without delay while scrolling; Exit restores the
				// delay.
				controller.inputListener.DisableDirectionalInputDelays = true;

				controller.creditsPanel.SetVisible(true);
			}

			public override void Exit()
			{
				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;
				controller.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;

				controller.creditsPanel.BackButton.OnSelected -= BackButton_OnSelected;
				controller.creditsPanel.TwitterButton.OnSelected -= TwitterButton_OnSelected;
				controller.creditsPanel.DiscordButton.OnSelected -= DiscordButton_OnSelected;

				controller.inputListener.DisableDirectionalInputDelays = false;

				controller.creditsPanel.SetVisible(false);
			}

			/// <summary>
			/// Confirm has no button to press here, so it does the same as back.
			/// </summary>
			private void OnConfirm()
			{
				OnBack();
			}

			/// <summary>
			/// Returns to a new top-menu state with the Credits button highlighted, so a controller
			/// user lands where they left.
			/// </summary>
			private void OnBack()
			{
				controller.GoToState(new TitleScreenTopMenuState(controller, controller.topMenuButtons.CreditsButton));
			}

			private void InputListener_OnDirectionalInput(Vector2 direction)
			{
				controller.creditsPanel.ScrollRect.NavigateTowards(direction);
			}

			private void BackButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					button.Select(false);
					OnBack();
				}
			}
			
			/// <summary>
			/// Opening a link leaves the state as it is; only the back button changes state.
			/// </summary>
			private void DiscordButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					controller.OpenBrowserToDiscord();
				}
			}

			private void TwitterButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					controller.OpenBrowserToTwitter();
				}
			}
		}

		// entered when no other state is appropriate
		private class TitleScreenHiddenState : TitleScreenState
		{
			/// <summary>
			/// Does no work of its own. With it current, no input or panel handlers are subscribed,
			/// so the title screen ignores input.
			/// </summary>
			public TitleScreenHiddenState(TitleController controller) : base(controller)
			{
			}

			public override void Enter()
			{
				base.Enter();
			}

			public override void Exit()
			{
				base.Exit();
			}
		}

		// Idle animation cinematic
		private class TitleScreenIdleCinematicState : TitleScreenState
		{
			/// <summary>
			/// introCoroutine is stored but not stopped; videoCoroutine is stopped in Exit.
			/// </summary>
			private Coroutine introCoroutine;
			private Coroutine videoCoroutine;

			public TitleScreenIdleCinematicState(TitleController controller) : base(controller)
			{
			}

			public override void Enter()
			{
				base.Enter();

				introCoroutine = controller.StartCoroutine(DoIntro());
			}

			/// <summary>
			/// Subscribes input, blocks UI input, fades to black over 0.5 s, then sets up and
			/// enables the idle video before clearing the overlay.
			/// </summary>
			private IEnumerator DoIntro()
			{
				// Events
				controller.inputListener.OnConfirm += OnConfirm;
				// Confirm, back or any direction ends the idle video, like a screensaver.
				controller.inputListener.OnBack += OnBack;
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;

				controller.inputListener.IsUIActive = false;

				yield return controller.GameController.ScreenTransitionController.FadeToColourIn(0.5f, Color.black);

				// Demo mode loops the video and has no end-of-video watcher, so only player input
				// leaves the state. Otherwise the watcher moves on when the single play ends.
				controller.videoPlayerTitleIdle.isLooping = controller.enableDemoMode;
				if (!controller.enableDemoMode)
				{
					videoCoroutine = controller.StartCoroutine(WaitForVideo());
				}

				if (controller.AudioController != null)
				{
					controller.videoPlayerTitleIdle.audioOutputMode = VideoAudioOutputMode.AudioSource;
					controller.videoPlayerTitleIdle.SetTargetAudioSource((ushort)0, controller.AudioController.VideoAudioSource);
				}
				controller.videoPlayerTitleIdle.gameObject.SetActive(true);

				yield return controller.GameController.ScreenTransitionController.FadeToColourOut(0, Color.black);
			}

			/// <summary>
			/// Disables the idle player at once. DoFadeOut only clears the overlay, with zero
			/// duration.
			/// </summary>
			public override void Exit()
			{
				base.Exit();

				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;
				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;

				if (videoCoroutine != null)
				{
					controller.StopCoroutine(videoCoroutine);
				}

				controller.videoPlayerTitleIdle.gameObject.SetActive(false);

				controller.StartCoroutine(DoFadeOut());
				controller.inputListener.IsUIActive = true;
			}

			/// <summary>
			/// Two-phase wait, as in the anime cinematic: first for playback to start, then for it
			/// to stop.
			/// </summary>
			private IEnumerator WaitForVideo()
			{
				while (!controller.videoPlayerTitleIdle.isPlaying)
				{
					yield return null;
				}
				while (controller.videoPlayerTitleIdle.isPlaying)
				{
					yield return null;
				}
				Done();
			}

			private void OnConfirm()
			{
				Done();
			}

			private void OnBack()
			{
				Done();
			}

			/// <summary>
			/// Zero input is ignored so that stick centering events do not end the video.
			/// </summary>
			private void OnDirectionalInput(Vector2 input)
			{
				if (input != Vector2.zero)
				{
					Done();
				}
			}

			/// <summary>
			/// Stops playback, then returns to the top menu in demo mode or to the start prompt
			/// otherwise. GoToState runs this state's Exit, which removes the handlers that could
			/// call Done again.
			/// </summary>
			private void Done()
			{
				controller.videoPlayerTitleIdle.Stop();

				if (controller.enableDemoMode)
				{
					controller.GoToState(new TitleScreenTopMenuState(controller));
				}
				else
				{
					controller.GoToState(new TitleScreenStartPromptState(controller));
				}
			}

			private IEnumerator DoFadeOut()
			{
				yield return controller.GameController.ScreenTransitionController.FadeToColourOut(0, Color.black);
			}
		}

		// Initialize title screen
		private class TitleScreenInitializeState : TitleScreenState
		{
			/// <summary>
			/// Puts every title panel into a known hidden or initial state, then picks the first
			/// real state. It never stays current: Enter always ends in GoToState.
			/// </summary>
			public TitleScreenInitializeState(TitleController controller) : base(controller)
			{
			}

			public override void Enter()
			{
				base.Enter();

				// Turns on the title input listener through GameController before any state
				// subscribes to it.
				controller.GameController.ToggleTitleInputListener(true);

				// Starts on the menu camera. The start and load sequences swap to the transition
				// camera later.
				controller.startingCam.gameObject.SetActive(true);
				controller.transitionOnStartCam.gameObject.SetActive(false);

				controller.topMenuButtons.SetVisible(false, 0);
				controller.saveSlotPanel.SetVisible(false, 0);
				// Links the start prompt to the listener and the "UIConfirm" action, for its input
				// display.
				controller.startPromptPanel.SetInputListener(controller.inputListener, "UIConfirm");

				controller.videoPlayerSkipButton.SetVisible(false);

				controller.updateNotesPanel.SetVisible(false, 0);
				controller.updateNotesPanel.BackButton.ConfigureInputIcon(controller.inputListener , "UIBack");
				// The archive link button is shown only when isPC is set.
				controller.updateNotesPanel.ViewArchiveButton.SetVisible(isPC);

				controller.updateNotesPanelButton.SetVisible(false);
				controller.updateNotesPanelButton.ConfigureInputIcon(controller.inputListener, "ViewUpdateNotes");
				// The "new" badge shows when a newest note exists and its id differs from the last
				// id the profile marked as viewed. With no notes the badge is off and the label is
				// empty.
				UpdateNoteData note = controller.GameController.GetNewestUpdateNote();
				controller.updateNotesPanelButton.ShowNewIndicator(note != null && note.id != PlayerProfile.GetNewestViewedUpdateNoteID());
				controller.updateNotesPanelButton.SetText(note != null ? note.title : string.Empty);

				// Start demo
				controller.startDemoButton.SetVisible(controller.enableDemoMode);
				// Demo mode wins over the other routes. Otherwise the anime video plays only while
				// the profile records that it has not played yet.
				if (controller.enableDemoMode)
				{
					controller.GoToState(new TitleScreenTopMenuState(controller));
				}
				else if (PlayerProfile.HasPlayedIntroVideo)
				{
					controller.GoToState(new TitleScreenStartPromptState(controller));
				}
				else
				{
					controller.GoToState(new TitleScreenAnimeCinematicState(controller));
					// The flag is set after the cinematic state has been entered and its coroutine
					// started, so the video plays this time and is skipped on later launches.
					PlayerProfile.HasPlayedIntroVideo = true;
				}
			}

			/// <summary>
			/// Has nothing to undo: Enter subscribed no events.
			/// </summary>
			public override void Exit()
			{
			}
		}

		// Intro cinematic played before a new game starts
		private class TitleScreenIntroCinematicState : TitleScreenState
		{
			/// <summary>
			/// Mirrors the anime cinematic state but ends by starting the prepared game instead of
			/// returning to the menus.
			/// </summary>
			private Coroutine introCoroutine;
			private Coroutine videoCoroutine;
			private Coroutine hideSkipPromptCoroutine;
			private float fadeInTime;
			private bool isExiting;
			/// <summary>
			/// Filled by the worker task started in the constructor; DoFadeOut polls it until it is
			/// non-null.
			/// </summary>
			private SRRWGame game;
			private float hideSkipPromptTimer = -1;

			/// <summary>
			/// Preparation starts here, before Enter, so it can overlap both the black fade and the
			/// video.
			/// </summary>
			public TitleScreenIntroCinematicState(TitleController controller, float fadeInTime, GameData gameData, MapMetaData mapMetaData, GameController.NewGameType newGameType, string gameName = null, string gameFilename = null) : base(controller)
			{
				this.fadeInTime = fadeInTime;
				PrepareNewGameAsync(gameData, mapMetaData, newGameType, gameName, gameFilename);
			}

			public override void Enter()
			{
				base.Enter();

				introCoroutine = controller.StartCoroutine(DoIntro());
			}

			/// <summary>
			/// Same order as the anime cinematic: subscribe, block UI input, fade to black, start
			/// the end-of-video watcher, route audio, enable the player, clear the overlay.
			/// </summary>
			private IEnumerator DoIntro()
			{
				// Events
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnSkipVideoButtonDown += InputListener_OnSkipVideoButtonDown;
				controller.inputListener.OnSkipVideoButtonUp += InputListener_OnSkipVideoButtonUp;

				controller.videoPlayerSkipButton.OnSelected += VideoPlayerSkipButton_OnSelected;
				controller.videoPlayerSkipButton.FillToSelectTime = 0.5f;
				controller.videoPlayerSkipButton.ConfigureInputIcon(controller.inputListener, "SkipVideo");
				controller.videoPlayerSkipButton.SetVisible(false);
				hideSkipPromptCoroutine = controller.StartCoroutine(DoHideSkipPrompt());

				controller.inputListener.IsUIActive = false;

				controller.MusicController.StopMusic(0.5f);
				yield return controller.GameController.ScreenTransitionController.FadeToColourIn(fadeInTime, Color.black);
				videoCoroutine = controller.StartCoroutine(WaitForVideo());

				if (controller.AudioController != null)
				{
					controller.videoPlayerIntro.audioOutputMode = VideoAudioOutputMode.AudioSource;
					controller.videoPlayerIntro.SetTargetAudioSource((ushort)0, controller.AudioController.VideoAudioSource);
				}
				controller.videoPlayerIntro.gameObject.SetActive(true);

				yield return controller.GameController.ScreenTransitionController.FadeToColourOut(0, Color.black);

				yield return null;
			}

			/// <summary>
			/// Tears down input, the skip button and the watchers, then launches DoFadeOut, which
			/// is where the game actually starts. Exit leaves IsUIActive off, because the scene
			/// moves on to the game.
			/// </summary>
			public override void Exit()
			{
				isExiting = true;

				base.Exit();

				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnSkipVideoButtonDown -= InputListener_OnSkipVideoButtonDown;
				controller.inputListener.OnSkipVideoButtonUp -= InputListener_OnSkipVideoButtonUp;

				controller.videoPlayerSkipButton.OnSelected -= VideoPlayerSkipButton_OnSelected;

				if (videoCoroutine != null)
				{
					controller.StopCoroutine(videoCoroutine);
				}

				if (hideSkipPromptCoroutine != null)
				{
					controller.StopCoroutine(hideSkipPromptCoroutine);
				}
				controller.videoPlayerSkipButton.SetVisible(false);

				controller.StartCoroutine(DoFadeOut());
			}

			private void InputListener_OnSkipVideoButtonDown()
			{
				controller.videoPlayerSkipButton.SetVisible(true);
				controller.videoPlayerSkipButton.StartFillToSelect();
				hideSkipPromptTimer = -1;
			}

			private void InputListener_OnSkipVideoButtonUp()
			{
				controller.videoPlayerSkipButton.StopFillToSelect();
				hideSkipPromptTimer = Time.time;
			}

			private void OnDirectionalInput(Vector2 input)
			{
				if (input != Vector2.zero)
				{
					controller.videoPlayerSkipButton.SetVisible(true);
					hideSkipPromptTimer = Time.time;
				}
			}

			private void VideoPlayerSkipButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					Done();
				}
			}

			private IEnumerator WaitForVideo()
			{
				while (!controller.videoPlayerIntro.isPlaying)
				{
					yield return null;
				}
				while (controller.videoPlayerIntro.isPlaying)
				{
					yield return null;
				}
				Done();
			}

			/// <summary>
			/// Calls Exit directly, not GoToState, so this state stays current while DoFadeOut
			/// waits for the prepared game. isExiting keeps a second Done, from the video end or
			/// the skip, from running Exit twice.
			/// </summary>
			private void Done()
			{
				if (isExiting)
				{
					return;
				}
				Exit();
			}

			/// <summary>
			/// Fades to black over 0.2 s and removes the video, then keeps the screen black while
			/// polling each frame for the prepared game before starting it.
			/// </summary>
			private IEnumerator DoFadeOut()
			{
				yield return controller.GameController.ScreenTransitionController.FadeToColourIn(0.2f, Color.black);
				controller.videoPlayerIntro.Stop();
				controller.videoPlayerIntro.gameObject.SetActive(false);

				// Wait for game to finish preparing
				while (game == null)
				{
					yield return null;
				}

				controller.GameController.StartGame(game);
			}

			/// <summary>
			/// Same 3 s auto-hide of the skip prompt as in the anime cinematic. A timer of -1 means
			/// no hide is pending.
			/// </summary>
			private IEnumerator DoHideSkipPrompt()
			{
				while (true)
				{
					if (hideSkipPromptTimer > 0 && Time.time - hideSkipPromptTimer > 3)
					{
						controller.videoPlayerSkipButton.SetVisible(false);
						hideSkipPromptTimer = -1;
					}
					yield return null;
				}
			}

			/// <summary>
			/// Same worker-thread preparation as the bypass state; the awaited result sets game.
			/// </summary>
			private async void PrepareNewGameAsync(GameData gameData, MapMetaData mapMetaData, GameController.NewGameType newGameType, string name, string filename)
			{
				game = await Task.Run(() => { return GameController.PrepareNewGame(gameData, mapMetaData, newGameType, name, filename); });
			}
		}

		// Loads game (sets up all the game objects. no scene loading)
		private class TitleScreenLoadGameState : TitleScreenState
		{
	
			/// <summary>
			/// isAbandonMissionToggleOn carries the slot's abandon-mission toggle into the load
			/// call.
			/// </summary>
			int slotIndex;
			bool isAbandonMissionToggleOn;

			public TitleScreenLoadGameState(TitleController controller, int slotIndex, bool isAbandonMissionToggleOn) : base(controller)
			{
				this.slotIndex = slotIndex;
				this.isAbandonMissionToggleOn = isAbandonMissionToggleOn;
			}

			public override void Enter()
			{				
				controller.StartCoroutine(DoLoadGame());
			}

			public override void Exit()
			{
			}

			/// <summary>
			/// Timeline: UI input is blocked; at 0.6 s the slot panel and logos start a 0.6 s fade;
			/// at 0.9 s the cameras switch; at 2.3 s the slot's file is loaded. Exit is empty, so
			/// nothing here is cancelled by a later state change.
			/// </summary>
			private IEnumerator DoLoadGame()
			{
				controller.inputListener.IsUIActive = false;

				yield return Tools.GetPooledWaitForSeconds(0.6f);
				controller.saveSlotPanel.SetVisible(false, 0.6f);
				controller.companyLogos.SetVisible(false, 0.6f);

				yield return Tools.GetPooledWaitForSeconds(0.3f);

				controller.startingCam.gameObject.SetActive(false);
				controller.transitionOnStartCam.gameObject.SetActive(true);

				yield return Tools.GetPooledWaitForSeconds(1.4f);

				string filename = GameController.GetSlotFilename(slotIndex);
				// The load runs on the GameController found in the scene. The coroutine yields on
				// the object LoadGameAsync returns.
				yield return GameController.FindInScene().LoadGameAsync(filename, controller.GameController.GameData, controller.mapMetaData, isAbandonMissionToggleOn);
			}
		}

		/// <summary>
		/// Shows the shared in-game pause menu in its title-screen context. It hands control back
		/// when that menu reports it was toggled off.
		/// </summary>
		private class TitleScreenOptionsState : TitleScreenState
		{
			public TitleScreenOptionsState(TitleController controller) : base(controller)
			{
			}

			public override void Enter()
			{
				// The idle return-to-prompt timer listens on the game menu's own input listener,
				// because that menu owns input while it is open.
				ConnectToReturnToTitlePromptTimer(controller.GameMenuController.InputListener);
				controller.GameMenuController.OnToggled += GameMenuController_OnToggled;
				controller.GameMenuController.Toggle(true, GameMenuController.PauseContext.TitleScreen);
				// Sets the menu camera's noise frequency gain to 0 while the options menu is open;
				// Exit reverts it.
				controller.startingCam.SetNoiseFrequencyGain(0);
			}

			/// <summary>
			/// Must disconnect from the same listener it connected to, or the reset handlers would
			/// stay attached to the menu's listener.
			/// </summary>
			public override void Exit()
			{
				DisconnectFromReturnToTitlePromptTimer(controller.GameMenuController.InputListener);
				controller.GameMenuController.OnToggled -= GameMenuController_OnToggled;

				// Only when leaving while the menu is still open, for example after 30 s of
				// inactivity, are the top-menu buttons hidden and the menu closed here.
				if (controller.GameMenuController.IsToggledOn)
				{
					controller.topMenuButtons.SetVisible(false);
					controller.GameMenuController.Toggle(false);
				}
				controller.startingCam.RevertNoiseFrequencyGain();
			}

			/// <summary>
			/// Closing the menu returns to the top menu with Options highlighted.
			/// </summary>
			private void GameMenuController_OnToggled(bool isToggledOn)
			{
				if (!isToggledOn)
				{
					controller.GoToState(new TitleScreenTopMenuState(controller, controller.topMenuButtons.OptionsButton));
				}
			}
		}

		// Choose a save slot to start or continue a game
		private class TitleScreenSelectSaveSlotState : TitleScreenState
		{
	
			/// <summary>
			/// Public so a confirmation dialog can set it before this same instance is entered
			/// again. Values outside 0..2 mean "use the last played slot".
			/// </summary>
			public int startingHighlightedSlot;
			/// <summary>
			/// Set by any action that opens another state over the slot panel, so Exit leaves the
			/// panel visible underneath. Enter clears it each time the state is entered again.
			/// </summary>
			bool keepSaveSlotPanelOpen;

			public TitleScreenSelectSaveSlotState(TitleController controller, int startingHighlightedSlot = -1) : base(controller)
			{
				this.startingHighlightedSlot = startingHighlightedSlot;
			}

			/// <summary>
			/// Can run more than once on one instance, after a confirmation dialog returns, so
			/// every subscription made here has a matching removal in Exit.
			/// </summary>
			public override void Enter()
			{
				keepSaveSlotPanelOpen = false;

				ConnectToReturnToTitlePromptTimer(controller.inputListener);
				ConnectToKeyboardExitToDesktopEvents();

				controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnConfirm += OnConfirm;
				controller.inputListener.OnBack += OnBack;

				controller.saveSlotPanel.OnBeginGameInSlot += SaveSlotPanel_OnBeginGameInSlot;
				controller.saveSlotPanel.OnDeleteGameInSlot += SaveSlotPanel_OnDeleteGameInSlot;
				controller.saveSlotPanel.OnAbandonMissionToggleSelected += SaveSlotPanel_OnAbandonMissionToggleSelected;
				controller.saveSlotPanel.OnTutorialToggleSelected += SaveSlotPanel_OnTutorialToggleSelected;
				controller.saveSlotPanel.BackButton.OnSelected += BackButton_OnSelected;

				controller.saveSlotPanel.SetVisible(true);
				// Reads the slot files again on each entry, so a deletion or new save is shown.
				controller.UpdateSaveSlotPanel();

				// Applies the current scheme once at once, which sets back-button visibility and
				// the starting highlight.
				OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
			}

			public override void Exit()
			{
				DisconnectFromReturnToTitlePromptTimer(controller.inputListener);
				DisconnectFromKeyboardExitToDesktopEvents();

				controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;

				controller.saveSlotPanel.OnBeginGameInSlot -= SaveSlotPanel_OnBeginGameInSlot;
				controller.saveSlotPanel.OnDeleteGameInSlot -= SaveSlotPanel_OnDeleteGameInSlot;
				controller.saveSlotPanel.OnAbandonMissionToggleSelected -= SaveSlotPanel_OnAbandonMissionToggleSelected;
				controller.saveSlotPanel.OnTutorialToggleSelected -= SaveSlotPanel_OnTutorialToggleSelected;
				controller.saveSlotPanel.BackButton.OnSelected -= BackButton_OnSelected;

				// Hides the panel and any open slot option panels unless a follow-up state still
				// needs them on screen.
				controller.saveSlotPanel.SetVisible(keepSaveSlotPanelOpen);
				if(!keepSaveSlotPanelOpen)
				{
					controller.saveSlotPanel.HideAllSlotOptionPanels();
				}
			}

			/// <summary>
			/// The back button is only needed for mouse and keyboard. Other schemes get an initial
			/// slot highlight: slot 1 stays on slot 1, while -1 or 5 falls back to the last played
			/// slot.
			/// </summary>
			private void OnInputSchemeChanged(GameInputScheme scheme)
			{
				controller.saveSlotPanel.BackButton.SetVisible(scheme == GameInputScheme.KeyboardMouse);

				if (scheme != GameInputScheme.KeyboardMouse)
				{
					if (startingHighlightedSlot < 0 || startingHighlightedSlot > 2)
					{
						controller.saveSlotPanel.NavigateToLastPlayedSlot();
					}
					else
					{
						controller.saveSlotPanel.NavigateToSlot(startingHighlightedSlot);
					}
				}
			}

			private void OnDirectionalInput(Vector2 input)
			{
				controller.buttonCollection.NavigateTowards(input);
			}

			private void OnConfirm()
			{
				controller.buttonCollection.SelectHighlightedButton();
			}

			/// <summary>
			/// Back leaves for a new top-menu state with the default Play highlight.
			/// </summary>
			private void OnBack()
			{
				controller.GoToState(new TitleScreenTopMenuState(controller));
			}

			private void BackButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					button.Select(false);
					OnBack();
				}
			}

			/// <summary>
			/// An existing save file means load; otherwise a new game starts in the slot, with the
			/// tutorial or non-tutorial game type from the slot's toggle.
			/// </summary>
			private void SaveSlotPanel_OnBeginGameInSlot(int slotIndex, bool isTutorialToggleOn, bool isAbandonMissionToggleOn)
			{
				keepSaveSlotPanelOpen = true;
				if (controller.HasGameInSlot(slotIndex))
				{
					controller.GoToState(new TitleScreenLoadGameState(controller, slotIndex, isAbandonMissionToggleOn));
				}
				else
				{
					string name = controller.GetSlotGameName(slotIndex);
					string filename = GameController.GetSlotFilename(slotIndex);

					// New games get the fixed "Saved Game N" name and the slot's filename, so the
					// next visit to this screen finds the save.
					controller.GoToState(new TitleScreenStartNewGameState(controller, controller.GameController.GameData, controller.mapMetaData, isTutorialToggleOn ? GameController.NewGameType.Tutorial : GameController.NewGameType.NonTutorial, name, filename));
				}
			}

			// Delete save confirmation popup
			private void SaveSlotPanel_OnDeleteGameInSlot(int slotIndex)
			{
				// Keeps the panel visible behind the delete dialog.
				keepSaveSlotPanelOpen = true;
				controller.GoToState(new TitleScreenConfirmDeleteState(controller, slotIndex));
			}

			// abandon mission confirmation
			private void SaveSlotPanel_OnAbandonMissionToggleSelected(int slotIndex, NavigableButton button, bool isSelected)
			{
				// Only turning the toggle on asks for confirmation. Turning it off needs no
				// dialog.
				if(isSelected)
				{
					keepSaveSlotPanelOpen = true;
					controller.GoToState(new TitleScreenConfirmAbandonMissionState(controller, button, slotIndex, this));
				}
			}

			// tutorial enable confirmation
			private void SaveSlotPanel_OnTutorialToggleSelected(int slotIndex, NavigableButton button, bool isSelected)
			{
				// The tutorial toggle asks for confirmation when it is turned off; turning it on
				// passes silently.
				if (!isSelected)
				{
					keepSaveSlotPanelOpen = true;
					controller.GoToState(new TitleScreenConfirmToggleTutorialState(controller, button, slotIndex, this));
				}
			}
		}

		// Show the splash screens, then go to the start prompt
		private class TitleScreenSplashScreensState : TitleScreenState
		{
			/// <summary>
			/// nextSplashScreenIndex points one past the screen now showing. isSkippingBlocked
			/// holds off skips until a fade-in has finished.
			/// </summary>
			private int nextSplashScreenIndex;
			private bool isSkippingBlocked;

			public TitleScreenSplashScreensState(TitleController controller) : base(controller)
			{
			}

			/// <summary>
			/// Subscribes confirm, back and the controller's skip event to the same skip handler.
			/// It then shows the black overlay and starts the first screen.
			/// </summary>
			public override void Enter()
			{
				base.Enter();

				controller.inputListener.OnConfirm += SkipCurrentSplashScreen;
				controller.inputListener.OnBack += SkipCurrentSplashScreen;
				controller.OnSkipSplashScreenButtonPressed += SkipCurrentSplashScreen;

				nextSplashScreenIndex = 0;
				isSkippingBlocked = true;
				controller.splashOverlay.gameObject.SetActive(true);
				controller.splashOverlay.color = Color.black;
				PlayNextSplashScreen();
			}

			public override void Exit()
			{
				base.Exit();
				controller.inputListener.OnConfirm -= SkipCurrentSplashScreen;
				controller.inputListener.OnBack -= SkipCurrentSplashScreen;
				controller.OnSkipSplashScreenButtonPressed -= SkipCurrentSplashScreen;
			}

			/// <summary>
			/// Per screen: 0.5 s delay, 1 s fade-in, 3 s hold, 1 s fade-out, so about 5.5 s without
			/// skips. After the last screen the level restarts, and the overlay fades out over 1 s
			/// after 0.3 s before the start prompt.
			/// </summary>
			private void PlayNextSplashScreen()
			{
				if (nextSplashScreenIndex < controller.splashScreens.Count)
				{
					CanvasGroup screen = controller.splashScreens[nextSplashScreenIndex];
					screen.gameObject.SetActive(true);
					screen.alpha = 0;
					// Skipping unlocks only when the fade-in completes, so a press during the
					// fade-in does nothing.
					screen.DOFade(1, 1).SetDelay(0.5f).OnComplete(() =>
					{
						isSkippingBlocked = false;
						screen.DOFade(0, 1).SetDelay(3).OnComplete(() =>
						{
							screen.gameObject.SetActive(false);
							PlayNextSplashScreen();
						});
					});
					// Incremented right after scheduling, so while screen 0 shows the index is 1.
					// That is why SkipCurrentSplashScreen subtracts one.
					nextSplashScreenIndex++;
				}
				else
				{
					// The level restarts while the overlay still covers it.
					controller.level.Restart();
					controller.splashOverlay.DOFade(0, 1).SetDelay(0.3f).OnComplete(() =>
					{
						controller.splashOverlay.gameObject.SetActive(false);
						OnSplashScreensComplete();
					});
				}
			}

			/// <summary>
			/// For example, with nextSplashScreenIndex = 2, screen 1 fades out over 0.2 s and the
			/// next screen starts. The block flag is set first so a second press during that fade
			/// does nothing.
			/// </summary>
			public void SkipCurrentSplashScreen()
			{
				int currentSplashScreenIndex = nextSplashScreenIndex - 1;
				if (!isSkippingBlocked && currentSplashScreenIndex >= 0 && currentSplashScreenIndex < controller.splashScreens.Count)
				{
					isSkippingBlocked = true;
					CanvasGroup screen = controller.splashScreens[currentSplashScreenIndex];
					// Killing the screen's running tweens cancels its scheduled fade-out, so only
					// this fast fade calls PlayNextSplashScreen.
					screen.DOKill();
					screen.DOFade(0, 0.2f).OnComplete(() =>
					{
						screen.gameObject.SetActive(false);
						PlayNextSplashScreen();
					});
				}
			}

			private void OnSplashScreensComplete()
			{
				controller.GoToState(new TitleScreenStartPromptState(controller));
			}
		}

		// Hide the menus, then play the intro cinematic for a new game
		private class TitleScreenStartNewGameState : TitleScreenState
		{
	
			/// <summary>
			/// Game-type arguments, held only to pass on to the intro cinematic state.
			/// </summary>
			GameData gameData;
			MapMetaData mapMetaData;
			GameController.NewGameType newGameType;
			string gameName;
			string gameFilename;

			public TitleScreenStartNewGameState(TitleController controller, GameData gameData, MapMetaData mapMetaData, GameController.NewGameType newGameType, string gameName = null, string gameFilename = null) : base(controller)
			{
				this.gameData = gameData;
				this.mapMetaData = mapMetaData;
				this.newGameType = newGameType;
				this.gameName = gameName;
				this.gameFilename = gameFilename;
			}

			public override void Enter()
			{
				controller.StartCoroutine(DoStartNewGame());
			}

			public override void Exit()
			{
			}

			/// <summary>
			/// Uses the same 0.6 s, 0.3 s and 1.4 s timeline as loading a game. After 2.3 s it
			/// hands over to the intro cinematic with a 0.5 s fade. Exit is empty, so a state
			/// change cannot cancel this coroutine.
			/// </summary>
			private IEnumerator DoStartNewGame()
			{
				controller.inputListener.IsUIActive = false;

				yield return Tools.GetPooledWaitForSeconds(0.6f);
				controller.saveSlotPanel.SetVisible(false, 0.6f);
				controller.companyLogos.SetVisible(false, 0.6f);

				yield return Tools.GetPooledWaitForSeconds(0.3f);

				controller.startingCam.gameObject.SetActive(false);
				controller.transitionOnStartCam.gameObject.SetActive(true);

				yield return Tools.GetPooledWaitForSeconds(1.4f);

				controller.GoToState(new TitleScreenIntroCinematicState(controller, 0.5f, gameData, mapMetaData, newGameType, gameName, gameFilename));
			}
		}

		// Read start game prompt
		private class TitleScreenStartPromptState : TitleScreenState
		{
	
			/// <summary>
			/// Tracks whether handlers are attached, so DisconnectEvents can run from both DoExit
			/// and Exit without removing anything twice.
			/// </summary>
			bool isConnectedToEvents;

			public TitleScreenStartPromptState(TitleController controller) : base(controller)
			{
			}

			/// <summary>
			/// Starts the 10 s idle-video timer and the exit-to-desktop hook, shows the prompt and
			/// switches to title music.
			/// </summary>
			public override void Enter()
			{
				ConnectToIdleVideoTimer();
				ConnectToKeyboardExitToDesktopEvents();

				controller.inputListener.OnConfirm += InputListener_OnConfirm;
				controller.inputListener.OnBack += OnBack;
				controller.startPromptPanel.MouseButton.OnSelected += MouseButton_OnSelected;
				isConnectedToEvents = true;

				controller.startPromptPanel.SetVisible(true);
				controller.startPromptPanel.StartGamePanel.SetVisible(true);
				controller.startPromptPanel.PromptActivatedAnimation.SetActive(false);
				controller.MusicController.TransitionToTitleScreenMusic();
			}

			public override void Exit()
			{
				DisconnectEvents();
				controller.startPromptPanel.SetVisible(false);
			}

			/// <summary>
			/// Idempotent: DoExit disconnects before its animation, and Exit calls this again when
			/// the state changes.
			/// </summary>
			private void DisconnectEvents()
			{
				if (!isConnectedToEvents)
				{
					return;
				}
				DisconnectFromIdleVideoTimer();
				DisconnectFromKeyboardExitToDesktopEvents();

				controller.inputListener.OnConfirm -= InputListener_OnConfirm;
				controller.inputListener.OnBack -= OnBack;
				controller.startPromptPanel.MouseButton.OnSelected -= MouseButton_OnSelected;

				isConnectedToEvents = false;
			}

			private void MouseButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					InputListener_OnConfirm();
				}
			}

			/// <summary>
			/// Confirm and a mouse click on the prompt both run DoExit.
			/// </summary>
			private void InputListener_OnConfirm()
			{
				controller.StartCoroutine(DoExit());
			}

			/// <summary>
			/// Back replays the anime trailer with a 0.5 s fade-in; it does not reset
			/// HasPlayedIntroVideo.
			/// </summary>
			private void OnBack()
			{
				controller.GoToState(new TitleScreenAnimeCinematicState(controller, 0.5f));
			}

			/// <summary>
			/// Disconnects first, so further presses and the idle timer cannot fire during the
			/// animation. Then it plays the start sound, swaps in the activation animation and
			/// waits before opening the top menu.
			/// </summary>
			private IEnumerator DoExit()
			{
				DisconnectEvents();
				controller.AudioController.Play(controller.startPromptPanel.AudioStartGame, 1, false, AudioController.MixerGroup.UIDucking);
				controller.startPromptPanel.StartGamePanel.SetVisible(false);
				controller.startPromptPanel.PromptActivatedAnimation.SetActive(true);
				// Waits for the panel's animate-out time plus 0.1 s before changing state.
				yield return Tools.GetPooledWaitForSeconds(controller.startPromptPanel.StartGamePanel.DefaultAnimateOutTime + 0.1f);
				controller.GoToState(new TitleScreenTopMenuState(controller));
			}
		}

		// TitleScreen state interface
		private abstract class TitleScreenState
		{
			/// <summary>
			/// The controller owns every panel and event this state touches. isPC is set to true by
			/// the constructor and is not changed elsewhere in this class.
			/// </summary>
			protected TitleController controller;
			protected bool isPC;

			/// <summary>
			/// Starts at the zero vector, so the first Update after a timer connects treats any
			/// non-origin mouse position as movement.
			/// </summary>
			private Vector3 lastMousePosition;

			private bool isConnectedToIdleTimerEvents;
			/// <summary>
			/// The idle video starts when no input resets this timer for 10 seconds.
			/// </summary>
			private float idleTimerLimit = 10;	// 10 seconds
			private float idleTimer;
			private Coroutine idleVideoCoroutine;

			private bool isConnectedToTitlePromptTimerEvents;
			/// <summary>
			/// After 30 seconds without input, a menu state falls back to the start prompt.
			/// </summary>
			private float returnToTitlePromptTimerLimit = 30;	// 30 seconds
			private float returnToTitlePromptTimer;
			private Coroutine returnToTitlePromptCoroutine;

			private bool isConnectedToViewUpdateNoteEvents;

			public TitleScreenState(TitleController controller)
			{
				this.controller = controller;
				isPC = true;
			}

			/// <summary>
			/// The lifecycle hooks do nothing by default. GoToState calls only Exit, Enter and
			/// Process; Suspend and Resume are not called in this file.
			/// </summary>
			public virtual void Enter()
			{
			}

			public virtual void Exit()
			{
			}

			public virtual void Suspend()
			{
			}

			public virtual void Resume()
			{
			}

			public virtual void Process()
			{
			}

			/// <summary>
			/// Mouse motion does not raise listener events, so it is checked here by polling the
			/// position each frame and resets whichever timers are connected.
			/// </summary>
			public virtual void Update(float deltaTime)
			{
				if (isConnectedToIdleTimerEvents || isConnectedToTitlePromptTimerEvents)
				{
					if (UnityEngine.Input.mousePosition != lastMousePosition)
					{
						if (isConnectedToTitlePromptTimerEvents)
						{
							ResetReturnToTitlePromptTimer();
						}
						if (isConnectedToIdleTimerEvents)
						{
							ResetIdleVideoTimer();
						}
					}
					lastMousePosition = UnityEngine.Input.mousePosition;
				}
			}

			public virtual string GetStateDebugInfo()
			{
				return GetType().Name;
			}

			#region Idle Video

			/// <summary>
			/// Guarded by a flag, so repeated calls attach one set of handlers and one polling
			/// coroutine.
			/// </summary>
			protected void ConnectToIdleVideoTimer()
			{
				if (isConnectedToIdleTimerEvents)
				{
					return;
				}
				isConnectedToIdleTimerEvents = true;

				controller.inputListener.OnDirectionalInput += IdleVideoTimerOnDirectionalInput;
				controller.inputListener.OnConfirm += ResetIdleVideoTimer;
				controller.inputListener.OnBack += ResetIdleVideoTimer;

				ResetIdleVideoTimer();
				// Stored so DisconnectFromIdleVideoTimer can stop exactly this coroutine.
				idleVideoCoroutine = controller.StartCoroutine(DoCheckIdleTimer());
			}

			protected void DisconnectFromIdleVideoTimer()
			{
				if (!isConnectedToIdleTimerEvents)
				{
					return;
				}
				isConnectedToIdleTimerEvents = false;

				controller.inputListener.OnDirectionalInput -= IdleVideoTimerOnDirectionalInput;
				controller.inputListener.OnConfirm -= ResetIdleVideoTimer;
				controller.inputListener.OnBack -= ResetIdleVideoTimer;
				controller.StopCoroutine(idleVideoCoroutine);
			}

			private void IdleVideoTimerOnDirectionalInput(Vector2 input)
			{
				if (input != Vector2.zero)
				{
					ResetIdleVideoTimer();
				}
			}

			private void ResetIdleVideoTimer()
			{
				idleTimer = Time.time;
			}

			/// <summary>
			/// Polls once per frame. For example, a reset at Time.time = 20 triggers the idle
			/// cinematic on the first frame at or after 30, and the coroutine then ends with yield
			/// break.
			/// </summary>
			private IEnumerator DoCheckIdleTimer()
			{
				while (true)
				{
					if (Time.time - idleTimer >= idleTimerLimit)
					{
						controller.GoToState(new TitleScreenIdleCinematicState(controller));
						yield break;
					}
					yield return null;
				}
			}

			#endregion

			#region Return to Title Prompt

			/// <summary>
			/// Takes the listener as a parameter because the options state resets the timer from
			/// the game menu's listener. The same listener must be passed to the disconnect call.
			/// </summary>
			protected void ConnectToReturnToTitlePromptTimer(BasicUIInputListener inputListener)
			{
				if (isConnectedToTitlePromptTimerEvents)
				{
					return;
				}
				isConnectedToTitlePromptTimerEvents = true;

				inputListener.OnDirectionalInput += ReturnToTitlePromptOnDirectionalInput;
				inputListener.OnConfirm += ResetReturnToTitlePromptTimer;
				inputListener.OnBack += ResetReturnToTitlePromptTimer;

				ResetReturnToTitlePromptTimer();
				returnToTitlePromptCoroutine = controller.StartCoroutine(DoCheckReturnToTitlePromptTimer());
			}

			protected void DisconnectFromReturnToTitlePromptTimer(BasicUIInputListener inputListener)
			{
				if (!isConnectedToTitlePromptTimerEvents)
				{
					return;
				}
				isConnectedToTitlePromptTimerEvents = false;

				inputListener.OnDirectionalInput -= ReturnToTitlePromptOnDirectionalInput;
				inputListener.OnConfirm -= ResetReturnToTitlePromptTimer;
				inputListener.OnBack -= ResetReturnToTitlePromptTimer;
				controller.StopCoroutine(returnToTitlePromptCoroutine);
			}

			private void ReturnToTitlePromptOnDirectionalInput(Vector2 input)
			{
				if (input != Vector2.zero)
				{
					ResetReturnToTitlePromptTimer();
				}
			}

			private void ResetReturnToTitlePromptTimer()
			{
				returnToTitlePromptTimer = Time.time;
			}

			/// <summary>
			/// Like the idle check but with a 30 s limit, and it leads to the start prompt; the
			/// state change runs the owner's Exit, which disconnects this timer.
			/// </summary>
			private IEnumerator DoCheckReturnToTitlePromptTimer()
			{
				while (true)
				{
					if (Time.time - returnToTitlePromptTimer >= returnToTitlePromptTimerLimit)
					{
						controller.GoToState(new TitleScreenStartPromptState(controller));
						yield break;
					}
					yield return null;
				}
			}

			#endregion

			#region Exit To Desktop

			/// <summary>
			/// No guard flag, so each connect must be matched by exactly one disconnect or the
			/// handler fires more than once.
			/// </summary>
			protected void ConnectToKeyboardExitToDesktopEvents()
			{
				controller.inputListener.OnShowMenu += InputListener_OnShowMenu;
			}

			protected void DisconnectFromKeyboardExitToDesktopEvents()
			{
				controller.inputListener.OnShowMenu -= InputListener_OnShowMenu;
			}

			/// <summary>
			/// By default the dialog returns to this same state instance. The top menu overrides
			/// this to return to a fresh instance instead.
			/// </summary>
			protected virtual void OnExitToDesktop()
			{
				controller.GoToState(new TitleScreenConfirmExitToDesktopState(controller, this));
			}

			/// <summary>
			/// Only with keyboard and mouse does the menu action ask to quit; other schemes ignore
			/// it here.
			/// </summary>
			private void InputListener_OnShowMenu()
			{
				if (isPC && controller.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse)
				{
					OnExitToDesktop();
				}
			}

			#endregion

			#region Update Notes

			/// <summary>
			/// Also shows the update-notes button; disconnecting hides it again.
			/// </summary>
			protected void ConnectToViewUpdateNoteEvents()
			{
				if (isConnectedToViewUpdateNoteEvents)
				{
					return;
				}

				controller.inputListener.OnViewUpdateNotes += InputListener_OnViewUpdateNotes;
				controller.updateNotesPanelButton.OnSelected += UpdateNotesPanelButton_OnSelected;
				controller.updateNotesPanelButton.SetVisible(true);
				isConnectedToViewUpdateNoteEvents = true;
			}

			protected void DisconnectFromViewUpdateNoteEvents()
			{
				if (!isConnectedToViewUpdateNoteEvents)
				{
					return;
				}

				controller.inputListener.OnViewUpdateNotes -= InputListener_OnViewUpdateNotes;
				controller.updateNotesPanelButton.OnSelected -= UpdateNotesPanelButton_OnSelected;
				controller.updateNotesPanelButton.SetVisible(false);

				isConnectedToViewUpdateNoteEvents = false;
			}

			/// <summary>
			/// Passes the current state as the return target, so closing the notes re-enters the
			/// menu that opened them.
			/// </summary>
			private void InputListener_OnViewUpdateNotes()
			{
				controller.GoToState(new TitleScreenUpdateNotesState(controller, controller.state));
			}

			private void UpdateNotesPanelButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					InputListener_OnViewUpdateNotes();
				}
			}

			#endregion
		}

		// Top menu
		private class TitleScreenTopMenuState : TitleScreenState
		{
	
			/// <summary>
			/// Guards DisconnectFromEvents, which both a delayed transition and Exit call.
			/// </summary>
			bool isConnectedToEvents;
			/// <summary>
			/// Button to highlight on entry for controller users. Null means the Play button.
			/// </summary>
			NavigableButton startingButtonHighlight;
			/// <summary>
			/// Set only by the Options path, so the buttons stay visible behind the options menu.
			/// </summary>
			bool keepOpenOnStateChange;

			public TitleScreenTopMenuState(TitleController controller, NavigableButton startingButtonHighlight = null) : base(controller)
			{
				this.startingButtonHighlight = startingButtonHighlight;
			}

			public override void Enter()
			{
				OnEnter();
			}
			
			/// <summary>
			/// Success repeats the normal entry; failure sends the player back to the start prompt.
			/// </summary>
			void LoginResponse(bool successful)
			{
				if (successful)
				{
					OnEnter();
				}
				else
				{
					controller.GoToState(new TitleScreenStartPromptState(controller));
				}
			}

			/// <summary>
			/// Connects the shared timers and hooks plus the menu handlers, then shows the buttons.
			/// The exit-to-desktop and Discord buttons follow isPC.
			/// </summary>
			void OnEnter()
			{
				ConnectToReturnToTitlePromptTimer(controller.inputListener);
				ConnectToKeyboardExitToDesktopEvents();
				ConnectToViewUpdateNoteEvents();

				controller.inputListener.OnDirectionalInput += OnDirectionalInput;
				controller.inputListener.OnConfirm += OnConfirm;
				controller.inputListener.OnBack += OnBack;

				controller.topMenuButtons.PlayButton.OnSelected += PlayButton_OnSelected;
				controller.topMenuButtons.OptionsButton.OnSelected += OptionsButton_OnSelected;
				controller.topMenuButtons.CreditsButton.OnSelected += CreditsButton_OnSelected;
				controller.topMenuButtons.ExitToDesktopButton.OnSelected += ExitToDesktopButton_OnSelected;
				controller.topMenuButtons.DiscordButton.OnSelected += DiscordButton_OnSelected;

				isConnectedToEvents = true;

				controller.topMenuButtons.ExitToDesktopButton.SetVisible(isPC);
				controller.topMenuButtons.DiscordButton.SetVisible(isPC);

				controller.topMenuButtons.SetVisible(true);
				// Mouse users get no starting highlight; other schemes start on the given button
				// or on Play.
				if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					if(startingButtonHighlight != null)
                    {
						startingButtonHighlight.Highlight(true);
                    }
					else
                    {
						controller.topMenuButtons.PlayButton.Highlight(true);
                    }					
				}
			}

			/// <summary>
			/// Buttons stay on screen only if Options set keepOpenOnStateChange.
			/// </summary>
			public override void Exit()
			{
				DisconnectFromEvents();
				controller.topMenuButtons.SetVisible(keepOpenOnStateChange);
			}

			private void DisconnectFromEvents()
			{
				if (!isConnectedToEvents)
				{
					return;
				}

				DisconnectFromReturnToTitlePromptTimer(controller.inputListener);
				DisconnectFromKeyboardExitToDesktopEvents();
				DisconnectFromViewUpdateNoteEvents();

				controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
				controller.inputListener.OnConfirm -= OnConfirm;
				controller.inputListener.OnBack -= OnBack;

				controller.topMenuButtons.PlayButton.OnSelected -= PlayButton_OnSelected;
				controller.topMenuButtons.OptionsButton.OnSelected -= OptionsButton_OnSelected;
				controller.topMenuButtons.CreditsButton.OnSelected -= CreditsButton_OnSelected;
				controller.topMenuButtons.ExitToDesktopButton.OnSelected -= ExitToDesktopButton_OnSelected;
				controller.topMenuButtons.DiscordButton.OnSelected -= DiscordButton_OnSelected;

				isConnectedToEvents = false;
			}

			private void OnDirectionalInput(Vector2 input)
			{
				controller.buttonCollection.NavigateTowards(input);
			}

			private void OnConfirm()
			{
				controller.buttonCollection.SelectHighlightedButton();
			}

			private void OnBack()
			{
				controller.GoToState(new TitleScreenStartPromptState(controller));
			}

			private void PlayButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					// Menu buttons go through TransitionToState so input pauses briefly before the
					// next state takes over.
					TransitionToState(new TitleScreenSelectSaveSlotState(controller));
				}
			}

			private void OptionsButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					keepOpenOnStateChange = true;
					TransitionToState(new TitleScreenOptionsState(controller));
				}
			}

			private void CreditsButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					TransitionToState(new TitleScreenCreditsState(controller));
				}
			}

			private void ExitToDesktopButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					OnExitToDesktop();
				}
			}

			private void DiscordButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					controller.OpenBrowserToDiscord();
				}
			}

			/// <summary>
			/// Returns to a new top-menu instance with the exit button highlighted rather than to
			/// this instance.
			/// </summary>
			protected override void OnExitToDesktop()
			{
				TransitionToState(new TitleScreenConfirmExitToDesktopState(controller, new TitleScreenTopMenuState(controller, controller.topMenuButtons.ExitToDesktopButton)));
			}

			private void TransitionToState(TitleScreenState state)
			{
				controller.StartCoroutine(DoTransitionToState(state));
			}

			/// <summary>
			/// Detaches handlers right away and blocks UI input for 0.3 s, then switches state. A
			/// second press in that window has no handler to reach, so it starts no second
			/// transition.
			/// </summary>
			private IEnumerator DoTransitionToState(TitleScreenState state)
			{
				DisconnectFromEvents();
				controller.inputListener.IsUIActive = false;
				yield return Tools.GetPooledWaitForSeconds(0.3f);
				controller.inputListener.IsUIActive = true;
				controller.GoToState(state);
			}
		}

		// Update Notes
		private class TitleScreenUpdateNotesState : TitleScreenState
		{
			/// <summary>
			/// The state to go back to when the panel closes, usually the top menu that opened it.
			/// </summary>
			TitleScreenState returnState;

			public TitleScreenUpdateNotesState(TitleController controller, TitleScreenState returnState) : base(controller)
			{
				this.returnState = returnState;
			}

			/// <summary>
			/// Scrolling and note cycling run without input delays, and mouse cycle actions are off
			/// while the panel is open; Exit restores both flags.
			/// </summary>
			public override void Enter()
			{
				controller.inputListener.OnBack += OnBack;
				controller.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
				controller.inputListener.OnCycleNext += InputListener_OnCycleNext;
				controller.inputListener.OnCyclePrevious += InputListener_OnCyclePrevious;

				controller.updateNotesPanel.BackButton.OnSelected += BackButton_OnSelected;
				controller.updateNotesPanel.ViewArchiveButton.OnSelected += ViewArchiveButton_OnSelected;
				controller.updateNotesPanel.ViewNextButton.OnSelected += ViewNextButton_OnSelected;
				controller.updateNotesPanel.ViewPreviousButton.OnSelected += ViewPreviousButton_OnSelected;

				controller.inputListener.DisableDirectionalInputDelays = true;
				controller.inputListener.DisableMouseCycleActions = true;

				UpdateNoteData note = controller.GameController.GetNewestUpdateNote();
				List<UpdateNoteData> notes = controller.GameController.GetAllUpdateNotes();

				controller.updateNotesPanel.SetVisible(true);
				controller.updateNotesPanel.ConfigureButtonIcons(controller.inputListener);
				controller.updateNotesPanel.SetUpdateNotes(notes);
				// Opens on the last entry, index Count - 1; with five notes that is index 4.
				controller.updateNotesPanel.UpdateView(notes.Count-1);

				// Viewing marks the newest note as seen and saves the profile right away, so the
				// badge that Exit recomputes turns off.
				if (note != null)
				{
					PlayerProfile.SetNewestViewedUpdateNoteID(note.id);
					PlayerProfile.Save();
				}
			}

			public override void Exit()
			{
				controller.inputListener.OnBack -= OnBack;
				controller.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
				controller.inputListener.OnCycleNext -= InputListener_OnCycleNext;
				controller.inputListener.OnCyclePrevious -= InputListener_OnCyclePrevious;

				controller.updateNotesPanel.BackButton.OnSelected -= BackButton_OnSelected;
				controller.updateNotesPanel.ViewArchiveButton.OnSelected -= ViewArchiveButton_OnSelected;
				controller.updateNotesPanel.ViewNextButton.OnSelected -= ViewNextButton_OnSelected;
				controller.updateNotesPanel.ViewPreviousButton.OnSelected -= ViewPreviousButton_OnSelected;

				controller.inputListener.DisableDirectionalInputDelays = false;
				controller.inputListener.DisableMouseCycleActions = false;

				controller.updateNotesPanel.SetVisible(false);

				UpdateNoteData note = controller.GameController.GetNewestUpdateNote();
				// Recomputed after viewing, so the badge clears once the newest id has been
				// stored.
				controller.updateNotesPanelButton.ShowNewIndicator(note != null && note.id != PlayerProfile.GetNewestViewedUpdateNoteID());
			}

			/// <summary>
			/// Re-enters the stored state. A top-menu instance can be entered again because its
			/// exit cleared its connection flags.
			/// </summary>
			private void OnBack()
			{
				controller.GoToState(returnState);
			}

			private void InputListener_OnCyclePrevious()
			{
				controller.updateNotesPanel.ViewPreviousNote();
			}

			private void InputListener_OnCycleNext()
			{
				controller.updateNotesPanel.ViewNextNote();
			}

			private void InputListener_OnDirectionalInput(Vector2 direction)
			{
				controller.updateNotesPanel.ScrollRect.NavigateTowards(direction);
			}

			private void BackButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					button.Select(false);
					OnBack();
				}
			}

			private void ViewPreviousButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					button.Select(false);
					InputListener_OnCyclePrevious();
				}
			}

			private void ViewNextButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					button.Select(false);
					InputListener_OnCycleNext();
				}
			}

			/// <summary>
			/// Opens the external archive page in a browser; the panel stays open.
			/// </summary>
			private void ViewArchiveButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					Application.OpenURL("https://steamcommunity.com/app/YOUR_STEAM_APP_ID/discussions/3/");
				}
			}
		}

		#endregion
	}
}
