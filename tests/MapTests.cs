/*
 * Checks mission and map rules on games built by Play's helpers: a tutorial game's success gate,
 * the outpost planet's map contents, and the mission clock's boss trigger. Each test starts a
 * fresh game through Play.NewGame or Play.NewMission and opens its map through the Game scene
 * before acting on the engine directly.
 */
using System.Linq;
using Peltetix.SRRW.Engine;
using Xunit;

public class MapTests
{
    [Fact]
    public void TheMissionSucceedsOnlyOnceItsLogicAllowsIt()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        // The tutorial flag is cleared first, so the later assertion that it is set can only pass
        // through the beacon's option.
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
        // Advancing one hour short of the trigger (hour 11 for a trigger at 12) must not bring the
        // boss yet; the single hour after it crosses the trigger.
        game.ActiveMission.Clock.ProcessIncrementClock(trigger.TriggerHoursElapsed - 1);
        Assert.DoesNotContain(game.ActiveEnemySquads, s => s.SquadData.id == "sq_boss");
        game.ActiveMission.Clock.ProcessIncrementClock(1);
        Assert.Contains(game.ActiveEnemySquads, s => s.SquadData.id == "sq_boss");
        Assert.False(game.ActiveMission.ActiveTriggers.Has(trigger));
    }
}
