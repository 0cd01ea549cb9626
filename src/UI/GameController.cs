/*
 * Holds the running game for one scene, saves and loads it through the platform file system, moves
 * between scenes behind fades, and decides which input listener is enabled. Static fields carry a
 * game across scene loads. A load or new game is put in pendingGame. Before a scene is left,
 * PrepareForSceneExit copies the current Game into existingGame. The next scene's Awake then takes
 * pendingGame first and existingGame otherwise, and assigns it to Game, whose setter moves the
 * loading-state subscription and raises the connect and disconnect events. lastSave keeps the most
 * recent save data so RecoverFromError can rebuild a game without reading a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

using DG.Tweening;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Data.Achievements;
using Peltetix.SRRW.Engine;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

using Debug = UnityEngine.Debug;

namespace Peltetix.SRRW.UI
{
    public class GameController : MonoBehaviour
    {
        #region Consts

        /// <summary>
        /// Format pattern for the numbered save slots: {0} is replaced by the slot index, so
        /// GetSlotFilename(1) gives "SRRWSlot1.peltetix". Save only recognises indices 0, 1 and 2
        /// as slots when it updates the player profile.
        /// </summary>
        public const string SLOT_FILE_NAME = "SRRWSlot{0}.peltetix";
        public const string AUTOSAVE_FILENAME = "autosave.peltetix";
        public const string EDITORSAVE_FILENAME = "editorsave.peltetix";
        public const string QUICKSAVE_FILENAME = "quicksave.peltetix";
        /// <summary>
        /// The two rewind files alternate by round parity in GetRewindSaveFilename, so the save
        /// from the previous round survives the current one. For example, round 3 writes the odd
        /// file and round 4 the even file. CombatLoad reads whichever of the two was modified last.
        /// </summary>
        public const string REWINDSAVE_ODD_FILENAME = "rewindsave1.peltetix";
        public const string REWINDSAVE_EVEN_FILENAME = "rewindsave2.peltetix";

        #endregion

        #region Static Stuff

        static GameController()
        {
            
        }

        /// <summary>
        /// When true, input commands that impact the player experience will be available for debugging
        /// </summary>
        public static bool DEBUG_INPUT_COMMANDS_ENABLED;

        /// <summary>
        /// When true, input commands will be available to save and load pre-configured files
        /// </summary>
        public static bool DEBUG_SAVE_LOAD_COMMANDS_ENABLED;

        public static bool DEBUG_AUDIO_COMMANDS_ENABLED;
        public static bool DEBUG_UI_COMMANDS_ENABLED;
        public static bool DEBUG_UI_COMBAT_LINES_DISABLED;

        /// <summary>
        /// Picks which flag combination PrepareNewGame passes to the SRRWGame constructor.
        /// </summary>
        public enum NewGameType
        {
            Tutorial,
            NonTutorial,
            SkipToRebelBase,
            Testing
        }

        /// <summary>
        /// The next game to load (if not null)
        /// </summary>
        private static SRRWGame pendingGame;

        /// <summary>
        /// The current game to load (if not null)
        /// </summary>
        private static SRRWGame existingGame;

        /// <summary>
        /// Save data to use as a starting point for loaded games
        /// </summary>
        private static SRRWGameSave lastSave;

        public static bool WasHierarchyAutoTriggeredViaEvent { get; set; }

        /// <summary>
        /// Read from SceneManager on every access, so it always names the scene active at the time
        /// of the call.
        /// </summary>
        public static string CurrentSceneName => SceneManager.GetActiveScene().name;

        /// <summary>
        /// Set by DoSceneTransition to the scene being left, just before the next scene loads. In
        /// the new scene it therefore names the previous scene, which BeginLoading, FinishLoading
        /// and Start compare with "Title" to choose the loading screen over a plain colour fade. It
        /// stays null until the first transition.
        /// </summary>
        public static string LastSceneName { get; private set; }

        #endregion

        #region Variables

        /// <summary>
        /// Passed into every SRRWGame built by the instance methods here, alongside the GameData
        /// property.
        /// </summary>
        [SerializeField]
        private MapMetaData mapMetaData;

        [SerializeField]
        private ControllerSupport controllerSupport;

        [Header("UI")]

        [SerializeField]
        private UIAtlasController uiAtlasController;

        [SerializeField]
        private ScreenTransitionController screenTransitionController;

        [SerializeField]
        private UILocalizationController uiLocalizationController;

        [SerializeField]
        private CursorController cursorController;

        [SerializeField]
        private FullViewportUIController fullViewportUIController;

        [Header("State Controllers")]

        [SerializeField]
        private TitleController titleController;

        [SerializeField]
        private WorldController worldController;

        [SerializeField]
        private MapController mapController;

        [SerializeField]
        private CombatController combatController;

        [SerializeField]
        private EventController eventController;

        [SerializeField]
        private OptionsController optionsController;

        [SerializeField]
        private MissionController missionController;

        [SerializeField]
        private MissionSelectionController missionSelectionController;

        [SerializeField]
        private MissionCompleteController missionCompleteController;

        [SerializeField]
        private CamaraderieController camaraderieController;

        [SerializeField]
        private TutorialTakeoverController tutorialTakeoverController;

        [SerializeField]
        private GameMenuController gameMenuController;

        [SerializeField]
        private CamaraderieMissionSelectController camaraderieMissionSelectController;

        [SerializeField]
        private LevelTester levelTesterController;

        [Space(8f)]
        [SerializeField]
        private MusicController musicController;

        [SerializeField]
        private AudioController audioController;

        [Header("Input Listeners")]

        [SerializeField]
        private TitleInputListener titleInputListener;

        [SerializeField]
        private WorldControllerInputListener worldControllerInputListener;

        [SerializeField]
        private MapInputListener mapInputListener;

        [SerializeField]
        private CombatInputListener combatInputListener;

        [SerializeField]
        private EventInputListener eventInputListener;

        [SerializeField]
        private OptionsInputListener optionsInputListener;

        [SerializeField]
        private MissionSelectionInputListener missionSelectionInputListener;

        [SerializeField]
        private MissionCompleteInputListener missionCompleteInputListener;

        [SerializeField]
        private CamaraderieInputListener camaraderieInputListener;

        [SerializeField]
        private TutorialTakeoverInputListener tutorialTakeoverInputListener;

        [SerializeField]
        private GameMenuInputListener gameMenuInputListener;

        [Header("IAchievementListeners")]
        [SerializeField]
        private GamePassStats gamePassStats;
        [SerializeField]
        private SteamStats steamStats;
        [SerializeField]
        private GOGStats gogStats;

        /// <summary>
        /// Backing field for Game. Assign through the property so that the event subscription and
        /// the connect and disconnect notifications stay in step with the stored value.
        /// </summary>
        private SRRWGame game;
        /// <summary>
        /// Read only through the GameData property, which falls back to GameData.Instance whenever
        /// this field is null.
        /// </summary>
        private GameData gameData;

        /// <summary>
        /// The single listener left enabled by EnableSingleInputListener, or null when none is.
        /// DoSceneTransition switches it off before fading out.
        /// </summary>
        private GameInputListener activeInputListener;

        /// <summary>
        /// Each flag records that a screen wants input. RefreshInputListeners reads them in a fixed
        /// priority order, so a higher-priority flag that stays set hides every lower one.
        /// </summary>
        private bool toggleTitleInput;
        private bool toggleRebelBaseInput;
        private bool toggleWorldControllerInput;
        private bool toggleCombatInput;
        private bool toggleMapInput;
        private bool toggleMerchantInput;
        private bool toggleRecruitmentInput;
        private bool toggleEventInput;
        private bool toggleMissionSelectionInput;
        private bool toggleMissionCompleteInput;
        private bool toggleOptionsInput;
        private bool toggleRebellionTimelineInput;
        private bool toggleRebellionEndSequenceInput;
        private bool toggleCamaraderieInput;
        private bool toggleTutorialTakeoverInput;
        private bool toggleGameMenuInput;

        /// <summary>
        /// When true, AutoSave also writes a second copy to EDITORSAVE_FILENAME.
        /// </summary>
        private bool editorSaveEnabled;
        /// <summary>
        /// Set by RestartRebellion and by TransitionToTitleScene when quitting, and reported
        /// through IsGameClosing. Nothing in this class clears it.
        /// </summary>
        private bool isGameClosing;

        #endregion

        #region Properties         

        /// <summary>
        /// The setter works in a fixed order. It unsubscribes the old game and raises
        /// OnGameDisconnected for it, then stores the new value, then subscribes the new game and
        /// raises OnGameConnected. Listeners therefore always see the old game leave before the new
        /// one arrives. Assigning the instance already held disconnects it and connects it again.
        /// Assigning null only disconnects.
        /// </summary>
        public SRRWGame Game
        {
            get => game;
            private set
            {
                // un-subscribe from loading and disconnection first                
                if (game != null)
                {
                    game.OnLoadingStateChanged -= OnGameLoadingStateChanged;
                    OnGameDisconnected(game);                    
                }

                // assign the new value
                game = value;

                // subscribe to the new instance, and initiate connection notifications
                if (game != null)
                {
                    game.OnLoadingStateChanged += OnGameLoadingStateChanged;
                    OnGameConnected(game);
                }
            }
        }

        /// <summary>
        /// A true value maps to BeginLoading and a false value to FinishLoading. Both return early
        /// based on IsLoading, so a repeated notification with the same value is ignored.
        /// </summary>
        private void OnGameLoadingStateChanged(bool isLoading)
        {
            if (isLoading)
            {
                BeginLoading();
            }
            else
            {
                FinishLoading();
            }
        }

        /// <summary>
        /// Lets callers use shared data even when no instance-specific GameData was set.
        /// </summary>
        public GameData GameData => gameData ?? GameData.Instance;
        public ControllerSupport ControllerSupport => controllerSupport;
        public ScreenTransitionController ScreenTransitionController => screenTransitionController;

        public GameInputListener ActiveInputListener => activeInputListener;

        public TitleController TitleController => titleController;        
        public WorldController WorldController => worldController;        
        public MapController MapController => mapController;
        public MissionController MissionController => missionController;
        public CombatController CombatController => combatController;        
        public EventController EventController => eventController;        
        public OptionsController OptionsController => optionsController;        
        public MusicController MusicController => musicController;

        public AudioController AudioController => audioController;        
        public MissionSelectionController MissionSelectionController => missionSelectionController;        
        public MissionCompleteController MissionCompleteController => missionCompleteController;        
        public CamaraderieController CamaraderieController => camaraderieController;        
        public TutorialTakeoverController TutorialTakeoverController => tutorialTakeoverController;
        public GameMenuController GameMenuController => gameMenuController;
        public UIAtlasController UIAtlasController => uiAtlasController;
        public UILocalizationController UILocalizationController => uiLocalizationController;        
        public CursorController CursorController => cursorController;        
        public CamaraderieMissionSelectController CamaraderieMissionSelectController => camaraderieMissionSelectController;        
        public LevelTester LevelTesterController => levelTesterController;        
        public FullViewportUIController FullViewportUIController => fullViewportUIController;
        #endregion

        #region Events
        /// <summary>
        /// Each event starts with an empty delegate, so raising it needs no null check even when
        /// nothing has subscribed.
        /// </summary>
        public event Action<SRRWGame> OnGameConnected = delegate { };
        public event Action<SRRWGame> OnGameDisconnected = delegate { };
        public event Action OnPrepareForSceneExit = delegate { };
        #endregion

        #region Methods

        /// <summary>
        /// Gets a full path for the given file, resolving the backing folder based on the current platform
        /// </summary>
        /// <param name="filename">Name of the file to target</param>
        /// <param name="createDirectory">Create the directory for this file if it does not already exist</param>
        /// <returns></returns>
        public static string GetSavePath(string filename, bool createDirectory = false)
        {
            // All save and load paths in this class pass through here, so the platform layer
            // decides the folder.
            return PlatformFileSystem.GetSavegamePath(filename, createDirectory);
        }

        public static string GetSlotFilename(int slotIndex)
        {
            return string.Format(SLOT_FILE_NAME, slotIndex);
        }

        /// <summary>
        /// Tutorial and NonTutorial keep the caller's name and filename and differ only in the
        /// second boolean. SkipToRebelBase and Testing ignore both parameters, use a fixed name and
        /// the autosave file, and each set one of the last two booleans. Any other enum value
        /// returns null.
        /// </summary>
        public static SRRWGame PrepareNewGame(GameData gameData, MapMetaData mapMetaData, NewGameType newGameType, string name = null, string filename = null)
        {
            switch (newGameType)
            {                
                case NewGameType.Tutorial:    return new SRRWGame(gameData, mapMetaData,   name,             filename, false, true, false, false);                
                case NewGameType.NonTutorial: return new SRRWGame(gameData, mapMetaData,   name,             filename, false, false, false, false);
                case NewGameType.SkipToRebelBase: return new SRRWGame(gameData, mapMetaData, "SkipToRebelBase", AUTOSAVE_FILENAME, false, false, true, false);
                case NewGameType.Testing:     return new SRRWGame(gameData, mapMetaData,   "Testing",        AUTOSAVE_FILENAME, false, false, false, true);
                default: return null;
            }
        }

        /// <summary>
        /// Finds the object tagged "GameController" and returns its component. It returns null when
        /// no object carries that tag.
        /// </summary>
        public static GameController FindInScene()
        {
            var go = GameObject.FindGameObjectWithTag("GameController");
            if (go != null)
            {
                return go.GetComponent<GameController>();
            }

            return null;
        }

        /// <summary>
        /// Static, so it can run before any controller exists. It reads and deserializes the file,
        /// then builds the game into pendingGame using GameData freshly initialised from
        /// dataLoader. It then loads the target scene synchronously, and that scene's Awake adopts
        /// the game. Any exception is logged and reported as false.
        /// </summary>
        public static bool EditorLoadGame(string filename, Loader dataLoader, MapMetaData mapMetaData)
        {
            try
            {
                var path = GetSavePath(filename);
                var serializedData = PlatformFileSystem.ReadAllText(path);
                var data = JsonUtility.FromJson<SRRWGameSave>(serializedData);

                pendingGame = new SRRWGame(GameData.Initialize(dataLoader), mapMetaData, data, false);

                // A game that is neither on a mission nor in the rebel base goes to
                // MissionSelection. Every other game opens the Game scene.
                // TransitionToAppropriateScene and LoadSRRWGameSave use the same rule.
                if (!pendingGame.IsOnMission() && !pendingGame.InRebelBase)
                {
                    SceneManager.LoadScene("MissionSelection");
                }
                else
                {
                    SceneManager.LoadScene("Game");
                }

                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }        

        public bool IsGameActive()
        {
            return Game != null;
        }

        public bool IsGameClosing()
        {
            return isGameClosing;
        }

        /// <summary>
        /// True when a game is running here or is waiting in either static slot for the next scene.
        /// </summary>
        public bool HasGameToPlay()
        {
            return game != null || pendingGame != null || existingGame != null;
        }

        /// <summary>
        /// Save with no filename writes to the game's own Filename. The editor copy is written only
        /// when editorSaveEnabled is set.
        /// </summary>
        public void AutoSave()
        {
            Save();
            if (editorSaveEnabled)
            {
                Save(EDITORSAVE_FILENAME);
            }
        }

        public void EditorLoad()
        {
            var success = Load(EDITORSAVE_FILENAME);
            if (success)
            {
                Debug.Log("Editor-load complete.");
            }
        }

        public void QuickSave()
        {
            var success = Save(QUICKSAVE_FILENAME);
            if (success)
            {
                Debug.Log("Quick save successful.");
            }
        }

        public void QuickLoad()
        {
            var success = Load(QUICKSAVE_FILENAME);
            if (success)
            {
                Debug.Log("Quick load complete.");
            }
        }

        /// <summary>
        /// Chooses the newer of the two rewind saves. If both exist, the one modified later wins.
        /// If only one exists, that one is used. If neither exists, the method returns without
        /// loading or logging anything.
        /// </summary>
        public void CombatLoad()
        {
            string filename;

            var evenTargetPath = GetSavePath(REWINDSAVE_EVEN_FILENAME);
            var oddTargetPath = GetSavePath(REWINDSAVE_ODD_FILENAME);

            if (PlatformFileSystem.Exists(evenTargetPath))
            {
                if (PlatformFileSystem.Exists(oddTargetPath))
                {
                    // The comparison is strict, so when both files carry the same timestamp the
                    // odd file is chosen.
                    if (PlatformFileSystem.GetLastModified(evenTargetPath) > PlatformFileSystem.GetLastModified(oddTargetPath))
                    {
                        filename = evenTargetPath;
                    }
                    else
                    {
                        filename = oddTargetPath;
                    }
                }
                else
                {
                    filename = evenTargetPath;
                }
            }
            else if (PlatformFileSystem.Exists(oddTargetPath))
            {
                filename = oddTargetPath;
            }
            else
            {
                return;
            }

            var success = Load(filename);
            if (success)
            {
                Debug.Log("Combat load complete.");
            }
        }

        /// <summary>
        /// The round number only chooses the file through its parity. Saving round 5 overwrites
        /// whatever round 3 left in the odd file.
        /// </summary>
        public void RewindSave(int round)
        {
            var filename = GetRewindSaveFilename(round);
            var success = Save(filename);
            if (success)
            {
                Debug.LogFormat("Rewind save complete. (Round = {0})", round);
            }
        }

        public void RewindLoad(int round)
        {
            var filename = GetRewindSaveFilename(round);
            var success = Load(filename);
            if (success)
            {
                Debug.LogFormat("Rewind load complete. (Round = {0})", round);
            }
        }
        
        /// <summary>
        /// An even result of round % 2 selects the even file. For example, 4 % 2 == 0 gives the
        /// even file, and 3 gives the odd file. For negative rounds, -3 % 2 is -1 rather than 0, so
        /// -3 also gives the odd file.
        /// </summary>
        private static string GetRewindSaveFilename(int round)
        {
            if ((round % 2) == 0)
            {
                return REWINDSAVE_EVEN_FILENAME;
            }

            return REWINDSAVE_ODD_FILENAME;
        }

        public bool CustomSave(string filename)
        {
            return Save(filename);
        }

        public bool CustomLoad(string filename)
        {
            return Load(filename);
        }

        /// <summary>
        /// Rebuilds a game from lastSave with the current mission abandoned and picks the scene
        /// from the result. It does nothing when no save has been made or read in this process yet.
        /// </summary>
        public void RecoverFromError()
        {
            if (lastSave != null)
            {
                LoadSRRWGameSave(lastSave, true);
            }
        }

        /// <summary>
        /// Synchronous load. PrepareSaveForLoading fills lastSave, possibly from a rewind save
        /// after a read failure. LoadGameSync then builds pendingGame, and
        /// TransitionToAppropriateScene starts the fade coroutine. The method returns true once
        /// that coroutine is started, not when the scene has loaded. If all read attempts fail, or
        /// construction throws, it logs the exception and returns false.
        /// </summary>
        public bool LoadGame(string filename, GameData gameData, MapMetaData mapMetaData, bool abandonCurrentMission = false)
        {
            try
            {
                PrepareSaveForLoading(filename);
                LoadGameSync(gameData, mapMetaData, abandonCurrentMission);

                TransitionToAppropriateScene();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }            
        }

        /// <summary>
        /// Coroutine version of LoadGame. It first waits for a half-second fade to the loading
        /// screen, then reads the save on the main thread, then builds the game on a thread-pool
        /// task and checks once per frame until the task ends. If the task faulted or pendingGame
        /// is null, it returns to Title with quit false and force true, so any current Game is kept
        /// and carried into the title scene.
        /// </summary>
        public IEnumerator LoadGameAsync(string filename, GameData gameData, MapMetaData mapMetaData, bool abandonCurrentMission = false)
        {
            yield return ScreenTransitionController.FadeToLoadingScreenIn(0.5f);
            
            PrepareSaveForLoading(filename);
            // The SRRWGame constructor runs off Unity's main thread here, so everything it calls
            // runs on a thread-pool thread.
            var loadTask = Task.Run(() => LoadGameSync(gameData, mapMetaData, abandonCurrentMission));

            while (!loadTask.IsCompleted)
            {
                yield return null;
            }

            if (loadTask.IsFaulted || pendingGame == null)
            {
                if (loadTask.Exception != null)
                {
                    Debug.LogException(loadTask.Exception);
                }

                TransitionToTitleScene(false, true);
                yield break;
            }

            TransitionToAppropriateScene();
        }

        /// <summary>
        /// On a failed read of the requested file, this tries the odd rewind save (round 1), and if
        /// that also throws, the even one (round 2). Passing isErrorHandling makes those retries
        /// rethrow instead of recursing again, so at most three files are read. When all three
        /// fail, the exception from the last read reaches the caller. Because the assignment comes
        /// after deserialization, a failed attempt leaves lastSave unchanged.
        /// </summary>
        private static void PrepareSaveForLoading(string filename, bool isErrorHandling = false)
        {
            try
            {
                var path = GetSavePath(filename);
                var serializedData = PlatformFileSystem.ReadAllText(path);
                lastSave = JsonUtility.FromJson<SRRWGameSave>(serializedData);
            }
            catch (Exception e)
            {
                if (isErrorHandling)
                {
                    throw e;
                }

                // attempt any rewind save (the most likely candidate for corruption)
                try
                {
                    PrepareSaveForLoading(GetRewindSaveFilename(1), true);
                }
                catch
                {
                    PrepareSaveForLoading(GetRewindSaveFilename(2), true);
                }
            }
        }

        /// <summary>
        /// Builds from lastSave, so PrepareSaveForLoading must run first or this uses whatever save
        /// was held before.
        /// </summary>
        private void LoadGameSync(GameData gameData, MapMetaData mapMetaData, bool abandonCurrentMission)
        {
            pendingGame = new SRRWGame(gameData, mapMetaData, lastSave, abandonCurrentMission);            
        }

        private async void LoadGameAsync(GameData gameData, MapMetaData mapMetaData, bool abandonCurrentMission)
        {
            await Task.Run(() => LoadGameSync(gameData, mapMetaData, abandonCurrentMission));
        }

        /// <summary>
        /// Reads pendingGame, so it must follow a successful LoadGameSync. A trip to the Game scene
        /// goes through the loading screen, while mission selection uses a plain black fade.
        /// </summary>
        private void TransitionToAppropriateScene()
        {
            if (!pendingGame.IsOnMission() && !pendingGame.InRebelBase)
            {
                TransitionToMissionSelectionScene();
            }
            else
            {
                TransitionToGameScene(0.5f, true);
            }
        }

        /// <summary>
        /// Same as the file-based load but starts from an in-memory save. It uses the GameData
        /// property, so the shared instance is used when no local one is set.
        /// </summary>
        private void LoadSRRWGameSave(SRRWGameSave save, bool abandonCurrentMission)
        {            
            pendingGame = new SRRWGame(GameData, mapMetaData, save, abandonCurrentMission);

            if (!pendingGame.IsOnMission() && !pendingGame.InRebelBase)
            {                
                TransitionToMissionSelectionScene();
            }
            else
            {
                TransitionToGameScene(0.5f, true);
            }
        }

        /// <summary>
        /// Unlike the load paths, this tests ActiveMission for null rather than calling
        /// IsOnMission. A null game throws on that test, which is caught, logged and returned as
        /// false, after pendingGame has already been set to null.
        /// </summary>
        public bool StartGame(SRRWGame game)
        {
            try
            {
                pendingGame = game;

                if (pendingGame.ActiveMission != null || pendingGame.InRebelBase)
                {
                    TransitionToGameScene(0.5f, true);
                }
                else
                {
                    TransitionToMissionSelectionScene();
                }                

                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Works on the running Game in place: marks the controller as closing, resets and restarts
        /// the game, and autosaves. It then reloads a scene for the fresh state and needs Game to
        /// be non-null.
        /// </summary>
        public void RestartRebellion()
        {
            isGameClosing = true;
            Game.ResetGame();
            Game.BeginGame();
            AutoSave();
            
            if (Game.ActiveMission != null || Game.InRebelBase)
            {
                // Binds to the (bool force, float time) overload, so the Game scene is unloaded
                // and loaded again even when it is already the active scene.
                TransitionToGameScene(true);
            }
            else
            {
                TransitionToMissionSelectionScene();
            }
        }        

        /// <summary>
        /// With quit set, Game is cleared before the fade starts. PrepareForSceneExit then stores
        /// null into existingGame, and the title scene starts without a game unless one is pending.
        /// With quit false, the current game is handed to the title scene through existingGame.
        /// </summary>
        public void TransitionToTitleScene(bool quit = true, bool force = false)
        {
            if (quit)
            {                
                isGameClosing = true;
                Game = null;
            }

            StartCoroutine(DoSceneTransition("Title", 1.0f, Color.black, force));
        }

        public void TransitionToMissionSelectionScene()
        {
            // Uses a half-second black fade with no forced reload, so choosing the scene already
            // active just loads it again normally.
            StartCoroutine(DoSceneTransition("MissionSelection", 0.5f));
        }

        public void TransitionToLevelTesterScene()
        {
            StartCoroutine(DoSceneTransition("LevelTester", 0.5f));
        }

        public void TransitionToGameScene(float time = 0.5f)
        {
            TransitionToGameScene(time, Color.black);
        }

        public void TransitionToGameScene(float time, Color color)
        {
            StartCoroutine(DoSceneTransition("Game", time, color));
        }

        /// <summary>
        /// The only Game-scene overload that fades through the loading screen rather than a colour.
        /// </summary>
        public void TransitionToGameScene(float time, bool useLoadingScreen)
        {
            StartCoroutine(DoSceneTransition("Game", time, Color.black, false, useLoadingScreen));
        }

        public void TransitionToGameScene(bool force, float time = 0.5f)
        {
            StartCoroutine(DoSceneTransition("Game", time, Color.black, force));
        }

        /// <summary>
        /// Does nothing before the first transition, while LastSceneName is still empty.
        /// </summary>
        public void TransitionToPreviousScene()
        {
            if (!string.IsNullOrEmpty(LastSceneName))
            {
                StartCoroutine(DoSceneTransition(LastSceneName, 0.5f));
            }
        }

        /// <summary>
        /// Guards BeginLoading and FinishLoading so that each runs once per loading period.
        /// </summary>
        public bool IsLoading { get; private set; }

        public void BeginLoading()
        {
            BeginLoading(0.5f, Color.black);
        }

        /// <summary>
        /// Without a screenTransitionController this returns with IsLoading still false, so the
        /// matching FinishLoading also does nothing. While loading, Unity's asynchronous upload
        /// slice is raised to 20 ms per frame, and FinishLoading lowers it back to 4. The loading
        /// screen is shown only when the previous scene was Title; otherwise the screen fades to
        /// black.
        /// </summary>
        private void BeginLoading(float time, Color color)
        {
            if (IsLoading)
            {
                return;
            }

            if (screenTransitionController != null)
            {
                IsLoading = true;
                
                QualitySettings.asyncUploadTimeSlice = 20;
                QualitySettings.asyncUploadBufferSize = 32;

                if (LastSceneName == "Title")
                {
                    StartCoroutine(screenTransitionController.FadeToLoadingScreenIn(time));
                }
                else
                {
                    StartCoroutine(screenTransitionController.FadeToColourIn(time, Color.black));
                }
            }
        }

        public void FinishLoading()
        {
            FinishLoading(0.5f, Color.black);
        }

        /// <summary>
        /// Clears IsLoading before starting the fade-out coroutine, so a BeginLoading call during
        /// that fade starts a new loading period.
        /// </summary>
        private void FinishLoading(float time, Color color)
        {
            if (!IsLoading)
            {
                return;
            }

            if (screenTransitionController != null)
            {
                IsLoading = false;

                QualitySettings.asyncUploadTimeSlice = 4;
                QualitySettings.asyncUploadBufferSize = 32;

                StartCoroutine(FinishLoadingTransition(LastSceneName == "Title"));
            }
        }

        /// <summary>
        /// An unknown id is returned unchanged, so a missing entry shows its raw key rather than
        /// throwing. The three lookups below follow the same rule for their own tables.
        /// </summary>
        public string GetUIString(string id)
        {
            if (!GameData.UIStringData.ContainsKey(id))
            {
                return id;
            }

            return GameData.UIStringData[id].GetLocalizedString();
        }

        public string GetSquadString(string id)
        {
            if (!GameData.SquadStringData.ContainsKey(id))
            {
                return id;
            }

            return GameData.SquadStringData[id].GetLocalizedString();
        }

        public string GetTutorialString(string id)
        {
            if (!GameData.TutorialStringData.ContainsKey(id))
            {
                return id;
            }

            return GameData.TutorialStringData[id].GetLocalizedString();
        }

        public string GetUpdateNoteString(string id)
        {
            if (!GameData.UpdateNoteStringData.ContainsKey(id))
            {
                return id;
            }

            return GameData.UpdateNoteStringData[id].GetLocalizedString();
        }

        /// <summary>
        /// Return all update notes, sorted from oldest (first => lowest index), to newest (last => highest index)
        /// </summary>
        public List<UpdateNoteData> GetAllUpdateNotes()
        {
            // Returns GameData's own list, not a copy, so any change a caller makes affects every
            // later reader.
            return GameData.UpdateNoteData;
        }

        /// <summary>
        /// Return only the latest update note (for resuming a game)
        /// </summary>
        public UpdateNoteData GetNewestUpdateNote()
        {
            // The newest note is the last element because the list is kept oldest-first. An empty
            // list gives null.
            if (GameData.UpdateNoteData.Count > 0)
            {
                return GameData.UpdateNoteData[GameData.UpdateNoteData.Count - 1];
            }

            return null;
        }

        #endregion

        #region Methods - Toggle Input

        /// <summary>
        /// Each toggle method stores its flag and then recomputes the single enabled listener, so
        /// the call order across screens only matters through the priority in
        /// RefreshInputListeners.
        /// </summary>
        public void ToggleTitleInputListener(bool enable)
        {
            toggleTitleInput = enable;
            RefreshInputListeners();
        }

        public void ToggleRebelBaseInputListener(bool enable)
        {
            toggleRebelBaseInput = enable;
            RefreshInputListeners();
        }

        public void ToggleWorldControllerInputListener(bool enable)
        {
            toggleWorldControllerInput = enable;
            RefreshInputListeners();
        }

        public void ToggleMapInputListener(bool enable)
        {
            toggleMapInput = enable;
            RefreshInputListeners();
        }

        public void ToggleCombatInputListener(bool enable)
        {
            toggleCombatInput = enable;
            RefreshInputListeners();
        }

        public void ToggleEventInputListener(bool enable)
        {
            toggleEventInput = enable;
            RefreshInputListeners();
        }

        public void ToggleOptionsInputListener(bool enable)
        {
            toggleOptionsInput = enable;
            RefreshInputListeners();
        }

        public void ToggleMissionSelectionInputListener(bool enable)
        {
            toggleMissionSelectionInput = enable;
            RefreshInputListeners();
        }

        public void ToggleMissionCompleteInputListener(bool enable)
        {
            toggleMissionCompleteInput = enable;
            RefreshInputListeners();
        }

        public void ToggleRebellionTimelineInputListener(bool enable)
        {
            toggleRebellionTimelineInput = enable;
            RefreshInputListeners();
        }   
                
        public void ToggleRebellionEndSequenceInputListener(bool enable)
        {
            toggleRebellionEndSequenceInput = enable;
            RefreshInputListeners();
        }

        public void ToggleCamaraderieInputListener(bool enable)
        {
            toggleCamaraderieInput = enable;
            RefreshInputListeners();
        }

        public void ToggleTutorialTakeoverInputListener(bool enable)
        {
            toggleTutorialTakeoverInput = enable;
            RefreshInputListeners();
        }

        public void ToggleGameMenuInputListener(bool enable)
        {
            toggleGameMenuInput = enable;
            RefreshInputListeners();
        }

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Runs in a fixed order: platform file system, then game data, then the stored player
        /// settings, then tween capacity, then music, then achievements. Only after that does it
        /// choose a game. pendingGame wins over existingGame, so a freshly loaded or started game
        /// replaces the one carried over from the previous scene. When neither is set and the scene
        /// was opened directly as Game or MissionSelection, a throwaway game named "Editor" is
        /// created so the scene has something to drive.
        /// </summary>
        void Awake()
        {
            PlatformFileSystem.Initialize();
            
            GameData.Initialize();

            #region controls
            QualitySettings.shadows = PlayerProfile.GetToggleShadowsAsQuality();

            Application.targetFrameRate = PlayerProfile.GetTargetFramerate();
            
            QualitySettings.vSyncCount = PlayerProfile.GetVsyncCount();

            controllerSupport.EnableGamepadInput(!PlayerProfile.GetDisableGamepadInput());

            if (fullViewportUIController != null)
            {
                fullViewportUIController.EnableLetterboxUI(PlayerProfile.GetEnableLetterboxArtwork());
            }

            // Reserves room for 2000 tweens and 50 sequences in DOTween's pools.
            DOTween.Init().SetCapacity(2000, 50);
            #endregion

            MusicController?.ToggleMusic(true, 1.0f);

            #region Achievements

            // Checked before initialising so that later scenes, whose Awake also runs this code,
            // do not initialise achievements a second time.
            if (!PlayerProfile.Achievements.IsInitialized())
            {
                PlayerProfile.Achievements.Initialize(GameData, steamStats);
            }

            #endregion
            if (pendingGame != null)
            {
                BeginPendingGame();
            }
            else if (existingGame != null)
            {
                ResumeExistingGame();
            }
            else if (SceneManager.GetActiveScene().name == "Game")
            {
                // editor
                Game = new SRRWGame(GameData, mapMetaData, "Editor", AUTOSAVE_FILENAME, false, false, false, false);
                // A directly opened Game scene starts on the first planet of the current set.
                Game.SelectPlanet(Game.CurrentPlanetSet.Planets[0], false);
            }
            else if (SceneManager.GetActiveScene().name == "MissionSelection")
            {
                // editor
                Game = new SRRWGame(GameData, mapMetaData, "Editor", AUTOSAVE_FILENAME, true, false, false, false);
                Game.LeaveRebelBase();
            }
        }

        /// <summary>
        /// Start runs after every Awake in the scene. If the adopted game is still loading, the
        /// cover is shown at once (time 0). Otherwise the fade left by the previous
        /// DoSceneTransition is lifted, using the loading screen when coming from Title.
        /// </summary>
        void Start()
        {
            if (Game != null && Game.IsLoading)
            {
                BeginLoading(0.0f, Color.black);
            }
            else if (screenTransitionController != null)
            {
                StartCoroutine(FinishLoadingTransition(LastSceneName == "Title"));
            }
        }

        /// <summary>
        /// Lifts the cover in two steps. It first calls the fade-out with true, then waits until
        /// the game is no longer waiting and the WorldController, if present, has finished loading
        /// both level and units. It then calls the same fade-out again with false.
        /// </summary>
        private IEnumerator FinishLoadingTransition(bool loadingScreen, float time = 1.0f)
        {
            if (loadingScreen)
            {
                StartCoroutine(screenTransitionController.FadeToLoadingScreenOut(time, true));
            }
            else
            {
                StartCoroutine(screenTransitionController.FadeToColourOut(time, Color.black, true));
            }

            yield return new WaitWhile(() => Game != null && Game.Waiting);

            if (WorldController != null)
            {
                while (WorldController.IsLevelLoading || WorldController.IsUnitLoading)
                {
                    yield return null;
                }
            }

            if (loadingScreen)
            {
                StartCoroutine(screenTransitionController.FadeToLoadingScreenOut(time, false));
            }
            else
            {
                StartCoroutine(screenTransitionController.FadeToColourOut(time, Color.black, false));
            }
        }

        /// <summary>
        /// Copies the console log, both rewind saves and the current game's save into an
        /// "SR_Bug_Report" folder on the desktop. When no game is running, it copies the three slot
        /// files instead. Update triggers it with Ctrl+F12 regardless of the debug flags.
        /// </summary>
        private void GenerateBugReport()
        {
            GenerateBugReport(Application.consoleLogPath);
            GenerateBugReport(GetSavePath(REWINDSAVE_EVEN_FILENAME));
            GenerateBugReport(GetSavePath(REWINDSAVE_ODD_FILENAME));
            if (Game != null)
            {
                GenerateBugReport(GetSavePath(Game.Filename));
            }
            else
            {
                GenerateBugReport(GetSavePath(GetSlotFilename(0)));
                GenerateBugReport(GetSavePath(GetSlotFilename(1)));
                GenerateBugReport(GetSavePath(GetSlotFilename(2)));
            }
        }

        /// <summary>
        /// Files that do not exist are skipped. The target folder is created on demand, and an
        /// earlier copy with the same name is overwritten.
        /// </summary>
        private void GenerateBugReport(string path)
        {
            if (System.IO.File.Exists(path))
            {
                string targetPath = System.IO.Path.Combine("SR_Bug_Report", System.IO.Path.GetFileName(path));
                string path2 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), targetPath);
                string path3 = System.IO.Path.GetDirectoryName(path2);
                if (!System.IO.Directory.Exists(path3))
                {
                    System.IO.Directory.CreateDirectory(path3);
                }

                System.IO.File.Copy(path, path2, true);
            }
        }

        void Update()
        {
            PlatformFileSystem.Update();

            #region "Release" Commands

            // Runs whatever the debug flags say. The debug F12 quit below requires no Ctrl or
            // Shift, so Ctrl+F12 never quits.
            if (Input.GetKeyDown(KeyCode.F12))
            {
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    GenerateBugReport();
                }
            }

            #endregion

            #region Debug Commands

            if (DEBUG_INPUT_COMMANDS_ENABLED)
            {
                // The debug keys respond only with no Ctrl or Shift held, so they cannot fire
                // together with Ctrl+F12 or the Ctrl+F10/F11 load commands.
                if (!Input.GetKey(KeyCode.LeftControl)  && !Input.GetKey(KeyCode.RightControl) &&
                    !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
                {
                    if (Input.GetKeyDown(KeyCode.F1))
                    {
                        TransitionToTitleScene(true);
                    }

                    if (Input.GetKeyDown(KeyCode.F2))
                    {
                        if (Game != null && Game.ActiveMission != null)
                        {
                            // F2 and F3 force the active mission to succeed or fail, and do
                            // nothing outside a mission.
                            Game.ActiveMission.TriggerMissionSuccess();
                        }
                    }

                    if (Input.GetKeyDown(KeyCode.F3))
                    {
                        if (Game != null && Game.ActiveMission != null)
                        {
                            Game.ActiveMission.TriggerMissionFail();
                        }
                    }

                    if (Input.GetKeyDown(KeyCode.F4))
                    {
                        // F4 toggles the adversary hierarchy on the map.
                        if (MapController.IsShowingAdversaryHierarchy)
                        {
                            MapController.HideAdversaryHierarchy();
                        }
                        else
                        {
                            MapController.ShowAdversaryHierarchy(true, false);
                        }
                    }

                    if (Input.GetKeyDown(KeyCode.F12))
                    {
                        Application.Quit();
                    }                
                }
            }

            #endregion

            #region Debug Save / Load Commands

            // With Ctrl held, F10 loads the newest rewind save and F11 loads the editor save.
            // Without Ctrl, F5 quick-saves and F9 quick-loads.
            if (DEBUG_SAVE_LOAD_COMMANDS_ENABLED)
            {
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    if (Input.GetKeyDown(KeyCode.F10))
                    {
                        CombatLoad();
                    }

                    if (Input.GetKeyDown(KeyCode.F11))
                    {
                        EditorLoad();
                    }
                }
                else
                {
                    if (Input.GetKeyDown(KeyCode.F5))
                    {
                        QuickSave();
                    }

                    if (Input.GetKeyDown(KeyCode.F9))
                    {
                        QuickLoad();
                    }
                }
            }
            #endregion            
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns false only when no game is running. A null or empty filename falls back to
        /// Game.Filename. The save data is kept in lastSave so RecoverFromError can use it later.
        /// Slot files also record play time, rebellion count and the current local time in the
        /// player profile. For example, "SRRWSlot1.peltetix" gives slotNumber 1, while
        /// "quicksave.peltetix" leaves it at -1. The write is started with WriteTextAsync and not
        /// waited on here, so true means the write was started.
        /// </summary>
        private bool Save(string filename = null)
        {
            bool result = false;

            if (Game != null)
            {
                if (string.IsNullOrEmpty(filename))
                {
                    filename = Game.Filename;
                }

                var targetPath = GetSavePath(filename);
                lastSave = Game.Save();
                int slotNumber = -1;
                if (filename == GetSlotFilename(0))
                {
                    slotNumber = 0;
                }
                else if (filename == GetSlotFilename(1))
                {
                    slotNumber = 1;
                }
                else if (filename == GetSlotFilename(2))
                {
                    slotNumber = 2;
                }

                if (slotNumber >= 0)
                {
                    PlayerProfile.SetSaveSlotInfo(slotNumber, Game.TotalTimePlayed, Game.RebellionCount, DateTime.Now);
                }

                PlatformFileSystem.WriteTextAsync(targetPath, lastSave);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Every named load goes through the synchronous LoadGame, using the GameData property and
        /// the serialized map metadata.
        /// </summary>
        private bool Load(string filename)
        {
            return LoadGame(filename, GameData, mapMetaData);
        }

        private IEnumerator DoSceneTransition(string sceneName, float time)
        {
            yield return DoSceneTransition(sceneName, time, Color.black, false);
        }

        /// <summary>
        /// First disables the active listener so nothing reacts during the fade, and fades the
        /// music over the same time. It then waits for the loading-screen or colour fade to finish.
        /// Only after that does it kill all tweens, record the scene being left, and hand Game to
        /// existingGame through PrepareForSceneExit, just before the next scene is loaded.
        /// </summary>
        private IEnumerator DoSceneTransition(string sceneName, float time, Color color, bool force = false, bool useLoadingScreen = false)
        {
            if (activeInputListener != null)
            {
                activeInputListener.IsUIActive = false;
                activeInputListener.enabled = false;
            }

            MusicController?.ToggleMusic(false, time);

            if (screenTransitionController != null)
            {
                if (useLoadingScreen)
                {
                    yield return screenTransitionController.FadeToLoadingScreenIn(time);
                }
                else
                {
                    yield return screenTransitionController.FadeToColourIn(time, color);
                }
            }

            // Stops every running tween before the scene changes, so none keeps animating objects
            // that belong to the scene being left.
            DOTween.KillAll();
            LastSceneName = SceneManager.GetActiveScene().name;

            PrepareForSceneExit();

            // still need to unload the scene in this case, because new instances are loaded during initialization
            // (as is the case when a game is loaded)
            if (force && sceneName == LastSceneName)
            {
                yield return SceneManager.UnloadSceneAsync(LastSceneName);
            }

            yield return SceneManager.LoadSceneAsync(sceneName);
        }

        /// <summary>
        /// Subscribers to OnPrepareForSceneExit run before the combat, map and event controllers
        /// are deactivated. Storing Game in existingGame is the step that lets the next scene's
        /// Awake resume the same game.
        /// </summary>
        private void PrepareForSceneExit()
        {
            OnPrepareForSceneExit();

            CombatController?.gameObject.SetActive(false);
            MapController?.gameObject.SetActive(false);
            EventController?.gameObject.SetActive(false);
            
            existingGame = Game;
        }

        /// <summary>
        /// Going through the property raises OnGameConnected for the resumed game. The static slot
        /// is cleared so a later scene does not adopt the game a second time.
        /// </summary>
        private void ResumeExistingGame()
        {
            Game = existingGame;
            existingGame = null;
        }

        /// <summary>
        /// Same hand-over as ResumeExistingGame, but for a newly loaded or started game.
        /// </summary>
        private void BeginPendingGame()
        {
            Game = pendingGame;
            pendingGame = null;
        }

        /// <summary>
        /// The priority runs tutorial takeover, game menu, title, camaraderie, mission selection,
        /// mission complete, options, event, combat, map, then world controller. For example, with
        /// both the combat and game-menu flags set, only the game menu listener is enabled. When no
        /// checked flag is set, every listener is disabled.
        /// </summary>
        private void RefreshInputListeners()
        {
            if (toggleTutorialTakeoverInput)
            {
                EnableSingleInputListener(tutorialTakeoverInputListener);
            }
            else if (toggleGameMenuInput)
            {
                EnableSingleInputListener(gameMenuInputListener);
            }
            else if (toggleTitleInput)
            {
                EnableSingleInputListener(titleInputListener);
            }
            else if (toggleCamaraderieInput)
            {
                EnableSingleInputListener(camaraderieInputListener);
            }
            else if (toggleMissionSelectionInput)
            {
                EnableSingleInputListener(missionSelectionInputListener);
            }
            else if (toggleMissionCompleteInput)
            {
                EnableSingleInputListener(missionCompleteInputListener);
            }
            else if (toggleOptionsInput)
            {
                EnableSingleInputListener(optionsInputListener);
            }

            else if (toggleEventInput)
            {
                EnableSingleInputListener(eventInputListener);
            }
            else if (toggleCombatInput)
            {
                EnableSingleInputListener(combatInputListener);
            }
            else if (toggleMapInput)
            {
                EnableSingleInputListener(mapInputListener);
            }
            else if (toggleWorldControllerInput)
            {
                EnableSingleInputListener(worldControllerInputListener);
            }
            else
            {
                EnableSingleInputListener(null);
            }
        }

        /// <summary>
        /// Enables the given listener and disables all of the other ten. Null disables all eleven.
        /// Every listener field must be assigned, since each one is written unconditionally.
        /// </summary>
        private void EnableSingleInputListener(GameInputListener inputListener)
        {
            titleInputListener.enabled = inputListener == titleInputListener;

            worldControllerInputListener.enabled = inputListener == worldControllerInputListener;
            mapInputListener.enabled = inputListener == mapInputListener;
            combatInputListener.enabled = inputListener == combatInputListener;
            eventInputListener.enabled = inputListener == eventInputListener;
            optionsInputListener.enabled = inputListener == optionsInputListener;

            missionSelectionInputListener.enabled = inputListener == missionSelectionInputListener;
            missionCompleteInputListener.enabled = inputListener == missionCompleteInputListener;
            camaraderieInputListener.enabled = inputListener == camaraderieInputListener;
            tutorialTakeoverInputListener.enabled = inputListener == tutorialTakeoverInputListener;
            gameMenuInputListener.enabled = inputListener == gameMenuInputListener;

            activeInputListener = inputListener;
        }

        #endregion
    }
}
