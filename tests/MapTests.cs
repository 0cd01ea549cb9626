using System.Linq;
using Peltetix.SRRW.Engine;
using Xunit;

public class MapTests
{
    [Fact]
    public void PerformingATaskTriggersItsEventAndThroughTheDoorTheSquadMeetsThePatrol()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        game.PerformTask(map.FindTask("task_cache"));
        Assert.Equal("ev_cache", game.EventDirector.ActiveEvent.ID);
        game.EventDirector.ActiveEvent.EventOptions[0].Select();

        var door = game.PlayerSquad.CurrentArea.Doors[0];
        var otherDoor = map.FindOtherDoor(door);
        Assert.True(game.CanPlayerTravelThroughDoor(door, otherDoor.MapArea, otherDoor));
        game.TravelThroughDoor(door, otherDoor.MapArea, otherDoor);
        Assert.Same(otherDoor.MapArea, game.PlayerSquad.CurrentArea);
        Assert.Equal("ev_encounter", game.EventDirector.ActiveEvent.ID);
    }

    [Fact]
    public void SneakingPastThePatrolCostsCreditsAndTheClockRunsOnToTheEndOfTheDoorTravel()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        var credits = game.PlayerResources[game.GetResourceType("credits")];
        var door = game.PlayerSquad.CurrentArea.Doors[0];
        var otherDoor = map.FindOtherDoor(door);
        game.TravelThroughDoor(door, otherDoor.MapArea, otherDoor);
        Assert.Equal(0, game.ActiveMission.Clock.HoursElapsed);

        game.EventDirector.ActiveEvent.EventOptions[1].Select();
        Assert.Equal(credits - 5, game.PlayerResources[game.GetResourceType("credits")]);
        // the patrol stands down and reports: its signal (a passthrough whose option plays the map cinematic mc_signal, job 24)
        Assert.Equal("ev_signal", game.EventDirector.ActiveEvent.EventStageData.id);
        Play.CloseEvents(game);
        Assert.True(game.EventDirector.HasActiveCinematic);
        game.EventDirector.FinishActiveCinematic();   // as the map does when the cinematic ends
        Assert.False(game.EventDirector.HasActiveEvent);
        Assert.Equal(door.TimeCost, game.ActiveMission.Clock.HoursElapsed);
    }

    [Fact]
    public void TheMissionSucceedsOnlyOnceItsLogicAllowsIt()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        Peltetix.SRRW.PlayerProfile.SetCompletedTutorial(false);
        game.TriggerMissionSuccess();
        Assert.Equal(Mission.MissionState.Ongoing, game.ActiveMission.State);

        game.PerformTask(map.FindTask("task_beacon"));
        game.EventDirector.ActiveEvent.EventOptions[0].Select(); // the assault: the captain's fight and ml_win
        Assert.True(game.IsMissionSuccessAllowed());
        Assert.True(Peltetix.SRRW.PlayerProfile.HasCompletedTutorial()); // ml_win: what offers a non-tutorial game on the title
        game.TriggerMissionSuccess();
        Assert.Equal(Mission.MissionState.MissionSuccess, game.ActiveMission.State);
    }

    [Fact]
    public void TheOutpostGuardIsPutOnTheOutpostMap()
    {
        var game = Play.NewMission("pl_outpost");   // the non-tutorial planet set's second planet, as mission selection picks it
        var map = Play.OpenMap(game);
        Assert.Same(map, game.ActiveEnemySquads[0].CurrentMap);
        Assert.Contains(map.Areas.SelectMany(a => a.Doors), d => d.MapDoorData.id == "door_gate" && d.BlockingTasks.Single().BlockingSource.MapTaskData.id == "task_gate_post");   // the gate's blockade on a door (job 15) and the trader (job 17)
        Assert.NotNull(map.FindTask("task_merchant").MapArea);
    }

    [Fact]
    public void TheBossArrivesWhenTheMissionClockReachesItsTrigger()
    {
        var game = Play.NewMission("pl_outpost");
        Play.OpenMap(game);
        var trigger = game.ActiveMission.ActiveTriggers[0];
        game.ActiveMission.Clock.ProcessIncrementClock(trigger.TriggerHoursElapsed - 1);
        Assert.DoesNotContain(game.ActiveEnemySquads, s => s.SquadData.id == "sq_boss");
        game.ActiveMission.Clock.ProcessIncrementClock(1);
        Assert.Contains(game.ActiveEnemySquads, s => s.SquadData.id == "sq_boss");
        Assert.False(game.ActiveMission.ActiveTriggers.Has(trigger));
    }
}
