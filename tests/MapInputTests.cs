using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using Xunit;

public class MapInputTests
{
    // The mouse over a place on the map (through the map's terrain camera), then the move-to-target button: as a player clicks.
    static void ClickAt(Vector3 position)
    {
        // The camera is found by its full scene path, so First throws if targetCamera is renamed
        // or moved in the hierarchy.
        var camera = Object.FindObjectsOfType<Camera>().First(c => StandIn.PathOf(c.gameObject) == "GameController/MapController/terrainCamera/targetCamera");
        // WorldToScreenPoint turns the world position into the screen position that the mouse is
        // set to.
        StandIn.MousePosition = camera.WorldToScreenPoint(position);
        for (int i = 0; i < 15; i++) StandIn.Frame();   // the map's mouse raycast finds what is under the mouse
        StandIn.PressAction(MapInputListener.MOUSE_MOVE_TO_TARGET_ACTION);
        // One frame after the press lets the input listener see it.
        StandIn.Frame();
    }

    [Fact]
    public void ThePlayerClicksTheFirstTaskAndTheSquadWalksToItAndPerformsIt()
    {
        // the game's random numbers seeded: the tutorial's supply cache lands in the squad's starting area
        Play.Seeded(PlayToTheFirstTask);
    }

    static void PlayToTheFirstTask()
    {
        // Done once the map composition has loaded and the game is no longer waiting.
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentMapComposition != null && !c.Game.Waiting);
        var game = controller.Game;
        var task = game.PlayerSquad.CurrentMap.FindTask("task_cache");
        // The seed is what puts the cache in the squad's starting area, and the rest of the test
        // depends on it.
        Assert.Same(game.PlayerSquad.CurrentArea, task.MapArea);
        var point = controller.MapController.CurrentMapComposition.GetArea(task.MapArea.ID).taskPointsByReferenceID[task.ReferenceID].collider;
        // The click comes only once the map is idle and the event controller is not taking input.
        Assert.True(Play.Until(() => !controller.MapController.IsBusy && !controller.EventController.IsToggledOnAndInputEnabled));

        ClickAt(point.ColliderPosition);
        Assert.True(Play.Until(() => game.EventDirector.HasActiveEvent));
        Assert.Equal(task.EventIDForCurrentState, game.EventDirector.ActiveEvent.EventStageData.id);
        Assert.Same(point, ((Peltetix.SRRW.Graphics.PlayerMapActor)controller.MapController.CurrentMapActor).Interactor.CurrentInteractable);   // the squad reached it
    }

    // The mouse over a door of the forest composition, then the move-to-target button.
    static void ClickDoor(string path) => Play.ClickOnMap("GameController/MapController/mapAssetContainer/forest_v1/" + path);

    [Fact]
    public void ThroughTheDoorThePatrolsEncounterComesUpAndAfterSneakingPastTheNextDoorTravels()
    {
        // Unlike the first test, this also waits for the event controller to be idle before the
        // door click.
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentMapComposition != null && !c.Game.Waiting && c.EventController.IsIdle);
        var game = controller.Game;
        ClickDoor("path_d1_d2/d1");
        Assert.True(Play.Until(() => game.EventDirector.ActiveEvent?.EventStageData.id == "ev_encounter"));
        // The popup gets 60 frames before its cloned option is clicked by path.
        Host.Program.Frames(60);
        Assert.True(Host.Commands.Click("GameController/EventController/defaultEventPopup/navigableButtonGroup/optionTemplate(Clone)"));   // Sneak past
        Assert.True(Play.Until(() => controller.EventController.IsIdle && controller.MapController.IsOpen && !controller.MapController.IsBusy));
        // Sneaking past leaves the squad in a2, through the first door.
        Assert.Equal("a2", game.PlayerSquad.CurrentArea.ID);
        ClickDoor("path_d3_d4/d3");
        Assert.True(Play.Until(() => game.PlayerSquad.CurrentArea.ID == "a3"));   // the squad stayed on the door it came through: the first click on the next door travels
    }
}
