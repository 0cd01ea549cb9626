// Test helpers: the stand-in engine reset to a clean state, the shipped data, a new game built by the game's own code.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Play
{
    // The scene tests' steps: a private field, a controller's state, frames, a click as the host's `click` makes it, the screen.
    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(o);
    public static string State(object controller) => Field<object>(controller, "state")?.GetType().Name;
    public static void Frames(int n) => Host.Program.Frames(n);
    public static bool Until(System.Func<bool> done, int frames = 600) { for (int i = 0; i < frames && !done(); i++) StandIn.Frame(); return done(); }   // at most 10 s
    // (on this very object: of shown siblings that share its name, the Nth one as `NAME#N`)
    public static void Click(Component c)
    {
        var path = new List<string>();
        for (var t = c.transform; t != null; t = t.parent)
        {
            var same = t.parent?.Cast<Transform>().Where(s => s.name == t.name && s.gameObject.activeSelf).ToList();
            path.Insert(0, same?.Count > 1 && same.Contains(t) ? t.name + "#" + (same.IndexOf(t) + 1) : t.name);
        }
        Xunit.Assert.True(Host.Commands.Click(string.Join("/", path)), "not clickable: " + c.name);
    }
    // A step run on the game's random numbers seeded, its own put back after.
    public static void Seeded(System.Action step)
    {
        var random = typeof(Peltetix.SRRW.Engine.Random).GetField("random", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        var unseeded = random.GetValue(null);
        random.SetValue(null, new System.Random(1));
        try { step(); }
        finally { random.SetValue(null, unseeded); }
    }
    // The mouse over a world object (a map's door or task point), then the move-to-target button: the host's `point`, `button MoveToTarget`.
    public static void ClickOnMap(string path)
    {
        Xunit.Assert.True(Host.Commands.Point(path), "nothing to point at: " + path);
        Frames(15);   // the map's mouse raycast finds what is under the mouse
        StandIn.PressAction(MapInputListener.MOUSE_MOVE_TO_TARGET_ACTION);
        StandIn.Frame();
    }
    public static string Screen()
    {
        var w = new StringWriter();
        Host.Commands.Screen(w);
        return w.ToString();
    }

    public static GameData Data()
    {
        StandIn.Reset();
        StandIn.DataPath = Directory.CreateTempSubdirectory("srrw").FullName;
        System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", StandIn.DataPath); // the platform's Documents folder: where the game saves
        PlatformFileSystem.Initialize(); // as GameController.Awake does first
        return GameData.Initialize();
    }

    public static MapMetaData Maps() => Resources.Load<MapMetaData>("MapMetaData");

    // The game saved and loaded back (GameController.Save, then LoadGameSync on the save).
    public static SRRWGame Reloaded(SRRWGame game) => new SRRWGame(GameData.Instance, Maps(), JsonUtility.FromJson<SRRWGameSave>(JsonUtility.ToJson(game.Save())), false);

    public static SRRWGame NewGame(GameController.NewGameType type = GameController.NewGameType.Tutorial) =>
        GameController.PrepareNewGame(Data(), Maps(), type, "Test", "test.peltetix");

    // Through the host's scene table: the title's GameController starts a new game as the title does; frames run until done.
    public static GameController StartFromTitle(GameController.NewGameType type, System.Func<GameController, bool> done, string filename = "test.peltetix") =>
        Start(GameController.PrepareNewGame(Data(), Maps(), type, "Test", filename), done);

    // The title's GameController starts the game (the Game scene, or MissionSelection as the game routes it); frames run until
    // that scene's controller is done.
    public static GameController Start(SRRWGame game, System.Func<GameController, bool> done, string scene = "Game")
    {
        StandIn.SceneBuilder = Host.Scenes.Build;
        UnityEngine.SceneManagement.SceneManager.LoadScene("Title");
        StandIn.Frame();
        GameController.FindInScene().StartGame(game);
        return FramesUntil(scene, done);
    }

    // The map open for input: the game loaded, no transition under way.
    public static bool MapReady(GameController c) =>
        c?.Game != null && !c.Game.IsLoading && c.MapController.IsOpen && !c.MapController.IsBusy && !c.ScreenTransitionController.TransitionInProgress;

    // A pending tutorial closed as its takeover's close button does.
    public static void CloseTutorial(GameController controller)
    {
        if (controller?.Game == null || !controller.Game.HasPendingTutorial()) return;
        controller.Game.FinishPendingTutorial();
        controller.TutorialTakeoverController.Toggle(false);
    }

    // Frames (at most 10 s) until the named scene's GameController meets done; that controller, or null.
    public static GameController FramesUntil(string scene, System.Func<GameController, bool> done)
    {
        for (int i = 0; i < 600; i++)
        {
            StandIn.Frame();
            var controller = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == scene ? GameController.FindInScene() : null;
            if (controller != null && done(controller)) return controller;
        }
        return null;
    }

    // A non-tutorial game on the mission of the given planet, reached as the rebel base and mission selection reach it.
    public static SRRWGame NewMission(string planetID)
    {
        var game = NewGame(GameController.NewGameType.NonTutorial);
        game.LeaveRebelBase();
        game.SelectPlanet(game.CurrentPlanetSet.Planets.First(p => p.PlanetData.id == planetID), false, null);
        game.CurrentCamaraderieGame.EndGame();
        CloseEvents(game);
        return game;
    }

    // The event controller's way through the events that need no choice: a passthrough picks its own option, the others
    // take their first option (or are dismissed when they have none).
    public static void CloseEvents(SRRWGame game)
    {
        for (var events = game.EventDirector; events.ActiveEvent is EventStage stage;)
        {
            if (stage.Type == EventStage.EventType.Passthrough) events.ProcessPassthroughEvent(stage);
            else if (stage.EventOptionCount > 0) stage.EventOptions[0].Select();
            else stage.DismissEvent();
        }
    }

    // The game's mission map, opened by the Game scene's MapController (LoadMap: its tasks at the composition's points) once its
    // events are done; a hierarchy event is read on and its view left as the player does (tutorials closed, chatter confirmed,
    // back to the map).
    public static Map OpenMap(SRRWGame game)
    {
        Xunit.Assert.NotNull(Start(game, c =>
        {
            CloseTutorial(c);
            if (Field<Component>(c.MapController, "hierarchyChatterPopup").gameObject.activeSelf) StandIn.PressAction("UIConfirm");
            else if (c.MapController.IsShowingAdversaryHierarchy && !c.MapController.IsBusy) StandIn.PressAction("UIBack");
            return c.MapController.CurrentMapComposition != null && !game.Waiting && c.EventController.IsIdle;
        }));
        return game.PlayerSquad.CurrentMap;
    }
}
