// Title screen jobs (1 title, 26/29 game menu options from the title, 31 console, 32 achievements, 33 music): the Title
// scene from the host's scene table, run by the stand-in's frame loop and fed input as the host feeds it.
using System.IO;
using System.Reflection;
using Peltetix.SRRW;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Play;

/// <summary>
/// Each test starts the Title scene through Launch, which resets StandIn and clears static game and
/// profile state first, so nothing one test leaves in those statics reaches the next; the helpers
/// below then drive the scene only through presses, clicks and Frames.
/// </summary>
public class TitleTests
{
    /// <summary>
    /// This looks the controller up again on every access, so after the Title scene reloads it
    /// returns the new controller; the language test relies on this to see the reload happen.
    /// </summary>
    static TitleController Title => Object.FindObjectOfType<TitleController>();
    static GameMenuController GameMenu => Object.FindObjectOfType<GameMenuController>();
    /// <summary>
    /// This reads the private topMenuButtons field of whatever Title currently is, so it also
    /// follows a reloaded scene.
    /// </summary>
    static TitleTopMenuButtons TopMenu => Field<TitleTopMenuButtons>(Title, "topMenuButtons");



    /// <summary>A fresh player (no profile yet) starts the game: the Title scene, as the host starts it.</summary>
    static void StartGame(bool introSeen)
    {
        // Play.Data runs before Launch, so the launch reads whatever it prepares; tests that call
        // Launch alone keep the save folder from the earlier start.
        Play.Data();
        Launch(introSeen);
    }

    /// <summary>The program starts (again, with the same save folder): the profile is read anew.</summary>
    static void Launch(bool introSeen)
    {
        StandIn.Reset();
        // Nulling the private static data field stops the next launch from reusing the profile
        // held in memory; if the field were renamed, GetField would return null and SetValue would
        // throw, failing the test at once.
        typeof(PlayerProfile).GetField("data", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        foreach (var carried in new[] { "pendingGame", "existingGame" })   // no game carried over from another test's scenes
            typeof(GameController).GetField(carried, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        // This is set before the scene loads because the Title picks its first state from it:
        // false gives TitleScreenAnimeCinematicState, and true gives TitleScreenStartPromptState,
        // as the first two tests assert.
        PlayerProfile.HasPlayedIntroVideo = introSeen;
        // The builder is assigned before LoadScene so the Title scene is built from
        // Host.Scenes.Build and not from whatever an earlier test left behind.
        StandIn.SceneBuilder = Host.Scenes.Build;
        SceneManager.LoadScene("Title");
        Frames(30);
    }

    /// <summary>
    /// When fresh is true the profile starts new; when it is false, Launch keeps the saved data,
    /// which is how the volume test checks that the value survives. Both paths land on the start
    /// prompt, and UIConfirm moves on to the top menu; the assertion checks that this precondition
    /// holds for every caller.
    /// </summary>
    static void ToTopMenu(bool fresh = true)
    {
        if (fresh) StartGame(true); else Launch(true);
        StandIn.PressAction("UIConfirm");
        Frames(60);
        Assert.Equal("TitleScreenTopMenuState", State(Title));
    }

    [Fact]
    public void FirstRunPlaysTheAnimeVideoThenThePromptLeadsToTheTopMenu()
    {
        StartGame(false);
        Assert.Equal("TitleScreenAnimeCinematicState", State(Title));
        Frames(90);   // the trailer plays to its end
        Assert.Equal("TitleScreenStartPromptState", State(Title));
        Assert.Contains(": Press any button", Screen());
        Assert.DoesNotContain(": Play", Screen());

        StandIn.PressAction("UIConfirm");
        Frames(60);
        Assert.Equal("TitleScreenTopMenuState", State(Title));
        var screen = Screen();
        // Each label is wrapped in ": " and "\n" so it must match a whole text value in the Screen
        // listing, not just a piece of a longer text.
        foreach (var label in new[] { "Play", "Options", "Credits", "Exit to desktop", "Version 1.0", "1.3.1.0" }) Assert.Contains(": " + label + "\n", screen);
        Assert.DoesNotContain("Press any button", screen);
    }

    [Fact]
    public void LeftAtThePromptWithNoInputTheTitlePlaysItsIdleVideo()
    {
        StartGame(true);
        Assert.Equal("TitleScreenStartPromptState", State(Title));
        Frames(660);   // 11 s without input
        Assert.Equal("TitleScreenIdleCinematicState", State(Title));
    }

    [Fact]
    public void CreditsShowTheNamesAndBackReturnsToTheMenu()
    {
        ToTopMenu();
        Click(TopMenu.CreditsButton);
        Frames(30);
        Assert.Equal("TitleScreenCreditsState", State(Title));
        Assert.Contains("creditsPanel/namesText: SRRW | A game by Peltetix\n", Screen());
        StandIn.PressAction("UIBack");
        Frames(30);
        Assert.Equal("TitleScreenTopMenuState", State(Title));
        Assert.DoesNotContain("namesText", Screen());
    }

    [Fact]
    public void ExitToDesktopAsksFirstAndQuitsOnYes()
    {
        ToTopMenu();
        Click(TopMenu.ExitToDesktopButton);
        Frames(30);
        Assert.Equal("TitleScreenConfirmExitToDesktopState", State(Title));
        Assert.Contains("systemDialog/titleText: Title screen confirm exit to desktop popup title", Screen());
        // The dialog is fetched once and used for both rounds, because the Title instance does not
        // change between them.
        var dialog = Field<SimpleDialogPopup>(Title, "systemDialog");
        Click(Field<NavigableButton>(dialog, "rightButton"));   // No: back to the menu
        Frames(30);
        Assert.Equal("TitleScreenTopMenuState", State(Title));
        Assert.False(StandIn.QuitRequested);

        Click(TopMenu.ExitToDesktopButton);
        Frames(30);
        // There is no Frames call between the click and the assertion, so the quit request must be
        // set by the click itself.
        Click(Field<NavigableButton>(dialog, "leftButton"));
        Assert.True(StandIn.QuitRequested);
    }

    /// <summary>
    /// Options opened from the title live inside the GameMenuController's view, which is why
    /// opening them puts Title and GameMenu each into its own options state.
    /// </summary>
    static OptionsView Options => Field<OptionsView>(Field<GameMenuView>(GameMenu, "view"), "optionsPanel");

    /// <summary>
    /// tabButton names a private NavigableButton field on OptionsView; the tab opens after a click
    /// and 30 frames.
    /// </summary>
    static void OpenOptionsTab(bool fresh, string tabButton)
    {
        ToTopMenu(fresh);
        Click(TopMenu.OptionsButton);
        Frames(60);
        Assert.Equal("TitleScreenOptionsState", State(Title));
        Assert.Equal("GameMenuOptionsState", State(GameMenu));
        Click(Field<NavigableButton>(Options, tabButton));
        Frames(30);
    }

    static NavigableSliderBar OpenAudioOptions(bool fresh)
    {
        OpenOptionsTab(fresh, "audioOptionsButton");
        return Field<NavigableSliderBar>(Field<AudioOptionsController>(Options, "audioOptionsController"), "masterAudioSliderBar");
    }

    [Fact]
    public void OptionsFromTheTitleKeepTheVolumeForTheNextLaunch()
    {
        var master = OpenAudioOptions(true);
        // A fresh profile starts the master volume at 0; three decrement clicks take it to -3, one
        // step per click, as the fill text shows.
        Assert.Contains("masterAudioSliderBar/visibilityControlPanel/fillValueText: 0\n", Screen());
        for (int i = 0; i < 3; i++) Click(Field<NavigableButton>(master, "decrementButton"));
        Assert.Contains("masterAudioSliderBar/visibilityControlPanel/fillValueText: -3\n", Screen());

        StandIn.PressAction("UIBack");   // leaves the options: the game menu closes, the title menu is back
        Frames(60);
        Assert.Equal("GameMenuHiddenState", State(GameMenu));
        Assert.Equal("TitleScreenTopMenuState", State(Title));

        // With fresh false, the relaunch keeps the save folder, so CurrentFill being -3 proves the
        // value was written to the profile and read back.
        master = OpenAudioOptions(false);
        Assert.Equal(-3, master.CurrentFill);
    }

    [Fact]
    public void AGraphicsToggleClickedTwiceIsOffGameplayTogglesKeepTheirOwnStateAndUntouchedSlidersKeepTheirValues()
    {
        OpenOptionsTab(true, "graphicsOptionsButton");
        var shadows = Field<NavigableButton>(Field<GraphicsOptionsController>(Options, "graphicsOptionsController"), "toggleShadowsToggle");
        // On a fresh profile the shadows toggle starts selected, and a single click turns it off.
        Assert.True(shadows.IsSelected);
        Click(shadows);
        Assert.False(shadows.IsSelected);
        Click(Field<NavigableButton>(Options, "gameplayOptionsButton"));
        Frames(30);
        foreach (var toggle in new[] { "alwaysRunOnMapToggle", "suppressMapChatterToggle" }) Click(Field<NavigableButton>(Options.GameplayOptionsController, toggle));
        StandIn.PressAction("UIBack");
        Frames(60);
        // The values are read from PlayerProfile after UIBack closes the menu, so they reflect
        // what was stored, not just what the view showed.
        Assert.False(PlayerProfile.GetToggleShadows());
        Assert.True(PlayerProfile.GetAlwaysRunOnMap() && PlayerProfile.GetSuppressMapChatter());   // both on: one does not turn the other off
        // The sliders were never touched, so the frame rate and vsync keep their fresh-profile
        // values of 60 and 0.
        Assert.Equal((60, 0), (PlayerProfile.GetTargetFramerate(), PlayerProfile.GetVsyncCount()));
    }

    [Fact]
    public void TitleMusicPlaysAtThePromptAndStopsForTheAnimeVideo()
    {
        StartGame(true);
        var music = Object.FindObjectOfType<MusicController>();
        var title = Field<AudioSource>(music, "titleAudioSource");
        Assert.Equal("TitleMusicState", State(music));
        Assert.Contains("MusicController/titleAudioSource: playing silence\n", Screen());   // TitlePlaylist's track, as `screen` lists it

        // UIBack at the prompt sends the Title back to the anime cinematic, and the music
        // controller moves to StoppedMusicState.
        StandIn.PressAction("UIBack");   // back at the prompt replays the anime video
        Frames(50);
        Assert.Equal("TitleScreenAnimeCinematicState", State(Title));
        Assert.Equal("StoppedMusicState", State(music));
        // Once stopped, the title audio source no longer appears in the Screen listing at all.
        Assert.DoesNotContain("titleAudioSource", Screen());

        Frames(120);   // the video ends: back to the prompt and its music
        Assert.Equal("TitleScreenStartPromptState", State(Title));
        Assert.True(title.isPlaying);
    }

    [Fact]
    public void AnAchievementIsKeptOnceInTheProfileAcrossLaunches()
    {
        StartGame(true);
        Assert.True(PlayerProfile.Achievements.IsInitialized());   // GameController.Awake, with the platform stats (not available)
        PlayerProfile.Achievements.RecordAchievementID("ach_first_blood");
        // Recording the same ID twice checks that a duplicate is not stored again.
        PlayerProfile.Achievements.RecordAchievementID("ach_first_blood");

        Launch(true);
        Assert.True(PlayerProfile.Achievements.IsInitialized());
        PlayerProfile.GetSaveData(out var data, out var path);
        // Serialising the save data with JsonUtility and finding exactly one match shows the ID
        // was kept once, across the duplicate record and a relaunch.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(JsonUtility.ToJson(data), "ach_first_blood"));
    }

    [Fact]
    public void TheConsoleOpensOnFiveBackquotesAndRunsCommandsOnTheTitle()
    {
        StartGame(true);
        var console = Object.FindObjectOfType<SRConsole>();
        var input = Field<TMPro.TMP_InputField>(console, "inputField");
        // The single frame between typing and Return lets the input field take the text before it
        // is submitted.
        void Enter(string command)   // typed into the focused input field, then Return
        {
            StandIn.TypeText(command);
            Frames(1);
            StandIn.PressKey(KeyCode.Return);
            Frames(1);
        }
        try
        {
            // Four backquotes leave the console closed and the fifth opens it, so exactly five are
            // needed.
            for (int i = 0; i < 4; i++) { StandIn.PressKey(KeyCode.BackQuote); Frames(1); }
            Assert.False(Field<GameObject>(console, "container").activeSelf);
            StandIn.PressKey(KeyCode.BackQuote);
            Frames(1);
            Assert.True(Field<GameObject>(console, "container").activeSelf);

            Enter("titledebug on");
            Assert.True(Field<GameObject>(Title, "debugButtonsRoot").activeSelf);
            // On the title, print answers "Requires active game." and warp 9 answers "Unknown
            // command.", as the assertions below check.
            Enter("print");      // needs a game: none on the title
            Enter("warp 9");
            var output = Field<TMPro.TextMeshProUGUI>(console, "outputText").text;
            Assert.Contains("Title screen debug buttons on.", output);
            Assert.Contains("Requires active game.", output);
            Assert.Contains("Unknown command.", output);
            // The console's output echoes each entered command in bold, and this shows up in the
            // Screen listing.
            Assert.Contains("outputText: <b>titledebug on</b>", Screen());

            // Escape closes the console, and its echoed output disappears from the Screen listing.
            StandIn.PressKey(KeyCode.Escape);
            Frames(1);
            Assert.False(Field<GameObject>(console, "container").activeSelf);
            Assert.DoesNotContain("titledebug", Screen());
        }
        finally { Rewired.ReInput.players.GetPlayer(0).controllers.maps.SetAllMapsEnabled(true); }   // the console takes the player's input while open
    }

    [Fact]
    public void PlayOnAnEmptySlotStartsANewGameInThatSlot()
    {
        ToTopMenu();
        Click(TopMenu.PlayButton);
        Frames(30);
        Assert.Equal("TitleScreenSelectSaveSlotState", State(Title));
        // A fresh profile has three empty slots, each labelled New Game.
        Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(Screen(), "slotButton/visibilityControlPanel/buttonText: New Game\n").Count);

        var slots = Field<TitleSaveSlot[]>(Field<TitleSaveSlotPanel>(Title, "saveSlotPanel"), "slots");
        // slots[1] is the second slot: the game is named Saved Game 2 but uses GetSlotFilename(1),
        // so names count from one while slot indexes count from zero.
        Click(Field<NavigableButton>(slots[1], "slotButton"));
        // the intro video plays while the game is built on a worker thread, then the scene changes
        for (var until = System.DateTime.Now.AddSeconds(30); SceneManager.GetActiveScene().name == "Title" && System.DateTime.Now < until;) Frames(10);
        // The wait above is bounded by wall-clock time, not by frames, and ends early once the
        // scene changes; if it times out, this assertion fails.
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        var game = GameController.FindInScene().Game;
        Assert.Equal("Saved Game 2", game.Name);
        Assert.Equal(GameController.GetSlotFilename(1), game.Filename);
    }

    [Fact]
    public void TheQuickCodesCheatTogglesTheTitleDebugButtonsAWrongButtonStartsOverAndTheQuickDebugMenuCodeOpensTheConsole()
    {
        StartGame(true);
        var debugButtons = Field<GameObject>(Title, "debugButtonsRoot");
        // Each action is followed by two frames before the next press.
        void Enter(params string[] buttons) { foreach (var b in buttons) { StandIn.PressAction(b); Frames(2); } }
        string[] code = { "Up", "Up", "Down", "Down", "Left", "Right", "Left", "Right", "B", "B", "A", "A" };

        // Six presses, then a wrong A, then the last six: the full twelve never arrive in an
        // unbroken run, so the debug root stays off.
        Enter(code[..6]);
        Enter("A");   // wrong: the sequence starts over
        Enter(code[6..]);
        Assert.False(debugButtons.activeSelf);

        var levelTester = Field<NavigableButton>(Title, "levelTesterButton").gameObject;   // a debug button, inside the root
        Assert.False(levelTester.activeInHierarchy);
        // The level tester button is inside the debug root, so it becomes active in the hierarchy
        // only once the full code switches the root on.
        Enter(code);
        Assert.True(debugButtons.activeSelf && levelTester.activeInHierarchy);
        Enter(code[..4]);   // with quick codes on, Up Up Down Down is the debug-menu code: the console on the device's keyboard, which takes the player's input until closed
        var console = Object.FindObjectOfType<SRConsole>();
        Assert.True(Field<bool>(console, "nativeKeyboardToggled"));
        // The rest of the code, entered after the console opens, leaves the debug buttons on.
        Enter(code[4..]);
        Assert.True(debugButtons.activeSelf);
        StandIn.PressKey(KeyCode.Escape);
        Frames(1);
        // Escape clears nativeKeyboardToggled, closing the console that the debug-menu code
        // opened.
        Assert.False(Field<bool>(console, "nativeKeyboardToggled"));
    }

    [Fact]
    public void ChoosingALanguageAsksThenReloadsTheTitleInThatLanguage()
    {
        try
        {
            OpenOptionsTab(true, "languageOptionsButton");
            var language = Field<LanguageOptionsController>(Options, "languageOptionsController");
            Click(Field<NavigableButton>(language, "frenchButton"));
            Frames(30);
            Assert.Contains("systemDialog/titleText: Language options warning title", Screen());
            // The left button of the game menu's system dialog confirms the language change.
            Click(Field<NavigableButton>(Field<GameMenuView>(GameMenu, "view").SystemDialog, "leftButton"));
            var before = Title;
            // The loop waits up to 600 frames until Title is a different controller from the one
            // held in before and has reached the start prompt, so it cannot finish on the old
            // scene.
            for (int i = 0; i < 600 && (Title == before || State(Title) != "TitleScreenStartPromptState"); i++) Frames(1);   // the scene fades out and loads anew
            Assert.Equal("TitleScreenStartPromptState", State(Title));
            // The choice is stored in the profile as "fr".
            Assert.Equal("fr", PlayerProfile.GetDisplayLanguage());

            StandIn.PressAction("UIConfirm");
            Frames(60);
            Assert.Contains("playButton/visibilityControlPanel/buttonText: Jouer\n", Screen());
            Assert.Contains("optionsButton/visibilityControlPanel/buttonText: Options\n", Screen());   // no French string: the English one
        }
        finally { PlayerProfile.SetDisplayLangauge("en"); }
    }
}
