/*
 * Drives the Game scene's map view, reached from the title scene, and checks it against the
 * engine's map. It covers task actors at their composition points, door links, squad paths and
 * movement, the mission HUD's texts and trigger, and the task info panel for a blocked task.
 * OpenTutorialMap, Play.OpenMap and the inline title start all run frames until the map controller
 * has loaded its composition. The tests then read engine state and the screen text from
 * Play.Screen.
 */
using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine;
using Xunit;

public class MapViewTests
{
    // A new tutorial game started from the title scene, until the Game scene's map controller has loaded its map.
    static MapController OpenTutorialMap(out SRRWGame game)
    {
        // The predicate needs both a loaded composition and a game that is not Waiting. If these
        // never hold, FramesUntil gives null after 600 frames and the next line fails on it.
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentMapComposition != null && !c.Game.Waiting);
        game = controller.Game;
        return controller.MapController;
    }

    [Fact]
    public void TheMapShowsItsTasksAtTheirPointsAndJoinsItsAreasByTheRecordedDoors()
    {
        var composition = OpenTutorialMap(out var game).CurrentMapComposition;
        var map = game.PlayerSquad.CurrentMap;
        var actors = Object.FindObjectsOfType<TaskMapActor>();
        foreach (var task in new[] { map.FindTask("task_cache"), map.FindTask("task_beacon") })
        {
            var area = composition.GetArea(task.MapArea.ID);
            // A Core task sits on its area's core point; any other task is found by its reference
            // ID among the area's task points.
            var point = task.MapTaskData.Type == Map.MapTask.TaskType.Core ? area.corePoint : area.taskPointsByReferenceID[task.ReferenceID];
            Assert.Equal(point.transform.position, actors.Single(a => a.Task == task).Position);
        }
        var doors = map.Areas.SelectMany(a => a.Doors).ToList();
        Assert.Equal(new[] { "d1", "d2", "d3", "d4" }, doors.Select(d => d.ReferenceID).OrderBy(id => id));
        // Each door's partner must be the very same object whether it is asked of the metadata's
        // forest_v1 entry or of the loaded composition.
        Assert.All(doors, door => Assert.Same(game.MapMetaData.maps["forest_v1"].GetOtherDoor(door), composition.GetOtherDoor(door)));
    }

    [Fact]
    public void SquadsFindTheirWayThroughTheMapsDoors()
    {
        var controller = OpenTutorialMap(out var game);
        var patrol = game.ActiveEnemySquads.Single();
        var start = game.PlayerSquad.CurrentArea;
        var toPlayer = patrol.CalculateCurrentBehaviourSummary();
        Assert.Equal(new[] { "d2" }, toPlayer.path.Select(m => m.Door.ReferenceID).Distinct());
        // This runs at most 600 frames and stops as soon as the map shows its UI, so the HUD is
        // read only once it is visible.
        for (int i = 0; i < 600 && !controller.IsShowingUI; i++) StandIn.Frame();
        Assert.Contains("GameController/MissionController/missionHUDController/missionNameText: First Strike\n", Play.Screen());   // the map opened on a mission shows its HUD
        game.ActiveMission.Clock.ProcessIncrementClock(toPlayer.hours);
        // The turn count reads the elapsed hours plus one: a path of 3 hours shows 4.
        Assert.Contains($"missionHUDController/turnCountText: {toPlayer.hours + 1}\n", Play.Screen());   // its clock follows the mission's
        for (int i = 0; i < 600 && patrol.CurrentArea != start; i++) StandIn.Frame(); // the patrol's actor walks the path
        Assert.Same(start, patrol.CurrentArea);

        var beacon = game.PlayerSquad.CurrentMap.FindTask("task_beacon");
        // After one frame, the squad's area and the map actor's position must already match the
        // beacon.
        game.PlayerSquad.FastTravelToTask(beacon, false);
        StandIn.Frame();
        Assert.Same(beacon.MapArea, game.PlayerSquad.CurrentArea);
        Assert.Equal(Object.FindObjectsOfType<TaskMapActor>().Single(a => a.Task == beacon).Position, controller.CurrentMapActor.Position);
    }

    [Fact]
    public void AMissionsHUDShowsItsTimedBossArrival()
    {
        var game = Play.NewMission("pl_outpost");
        // The scene builder is installed before Title loads, and a frame runs before FindInScene,
        // as Play.Start does.
        StandIn.SceneBuilder = Host.Scenes.Build;
        UnityEngine.SceneManagement.SceneManager.LoadScene("Title");
        StandIn.Frame();
        GameController.FindInScene().StartGame(game);
        Assert.NotNull(Play.FramesUntil("Game", c => c.MapController.IsShowingUI));
        Assert.Contains("mainMissionTriggerContainer/trig_boss/labelText: Boss arrival\n", Play.Screen());   // the trigger's detail, as its prefab holds it
    }

    [Fact]
    public void PointingAtATaskUnderALayerTaskShowsTheLayerTaskAndTheTaskItBlocks()
    {
        var game = Play.NewMission("pl_outpost");
        var cache = Play.OpenMap(game).FindTask("task_cache");   // under the guard post's layer task
        var mapController = GameController.FindInScene().MapController;
        Assert.True(Host.Commands.Point("GameController/MapController/mapAssetContainer/" + mapController.CurrentMapComposition.name + "/" + cache.MapArea.ID + "/" + cache.ReferenceID));
        Play.Frames(15);   // the map's mouse raycast finds the task point
        var screen = Play.Screen();
        Assert.Contains("taskInfoPanel/taskNameText: Guard Post\n", screen);
        // Play.Field reads both private fields by reflection, so renaming either field breaks this
        // test only at run time.
        Assert.True(Play.Field<GameObject>(Play.Field<MapTaskInfoPanel>(mapController, "taskInfoPanel"), "blockedTaskRoot").activeSelf);   // the line that holds the blocked task's name
        Assert.Contains("taskInfoPanel/blockedTaskNameText: Map task info panel blocked task name: Supply Cache\n", screen);
    }
}
