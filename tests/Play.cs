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
    public static bool Until(System.Func<bool> done) { for (int i = 0; i < 600 && !done(); i++) StandIn.Frame(); return done(); }   // at most 10 s
    public static void Click(Component c) => Xunit.Assert.True(Host.Commands.Click(StandIn.PathOf(c.gameObject)), "not clickable: " + c.name);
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

    public static SRRWGame NewGame(GameController.NewGameType type = GameController.NewGameType.Tutorial) =>
        GameController.PrepareNewGame(Data(), Maps(), type, "Test", "test.peltetix");

    // Through the host's scene table: the title's GameController starts a new game as the title does; frames run until done.
    public static GameController StartFromTitle(GameController.NewGameType type, System.Func<GameController, bool> done, string filename = "test.peltetix")
    {
        var data = Data();
        StandIn.SceneBuilder = Host.Scenes.Build;
        UnityEngine.SceneManagement.SceneManager.LoadScene("Title");
        StandIn.Frame();
        GameController.FindInScene().StartGame(GameController.PrepareNewGame(data, Maps(), type, "Test", filename));
        return FramesUntil("Game", done);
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

    // What MapController.LoadMapCoroutine does once the map's composition is loaded: door colliders get their doors,
    // pending area tasks a free task point (or the core point) whose tags fit, then the map and mission initialize.
    // The composition's areas, doors and points are those the MapMetaData asset records for it.
    public static Map OpenMap(SRRWGame game)
    {
        var map = game.PlayerSquad.CurrentMap;
        var meta = game.MapMetaData.maps[map.MapData.mapAsset];
        var taken = new HashSet<string>();
        bool Place(Map.MapArea area, MapTaskData task, Map from)
        {
            var data = meta.areas[area.ID];
            var core = task.Type == Map.MapTask.TaskType.Core;
            var point = core ? (data.hasCorePoint && task.PlacementTags.IsSubsetOf(data.corePointData.placementTags) ? data.corePointData : null)
                : data.taskPoints.Values.FirstOrDefault(p => !taken.Contains(p.taskPointID) && task.PlacementTags.IsSubsetOf(p.placementTags));
            if (point == null) return false;
            if (!core) taken.Add(point.taskPointID);
            area.AssignPendingAreaTask(task, core ? null : point.taskPointID, from);
            return true;
        }
        foreach (var area in map.Areas)
        {
            var index = 0;
            foreach (var referenceID in meta.areas[area.ID].doorColliders.Keys)
                area.GenerateDoor(index++).ReferenceID = referenceID;
            area.OnNewPendingAreaTask += (a, task) => { if (!Place(a, task, null)) a.FailedAssigningPendingAreaTask(task); };
        }
        map.OnNewPendingAreaTask += (m, task) => { if (!m.Areas.Any(a => Place(a, task, m))) m.FailedAssigningPendingAreaTask(task); };
        map.Initialize();
        game.ActiveMission.Initialize();
        CloseEvents(game); // the mission's loaded event (a passthrough: the map has finished loading)
        return map;
    }
}
