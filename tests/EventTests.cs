/*
 * Drives event flows through the engine's calls alone, with no input or UI. Each test builds a
 * game with Play, opens its map, then triggers or meets an event and acts on it directly. It then
 * checks the units, the squad's area, the mission clock or the cutscene's sides that result.
 */
using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using Xunit;

public class EventTests
{
    /// <summary>
    /// GetListOfUnits fills a list passed by reference, so a fresh list is built on each call and
    /// its indices follow the squad's order at that moment.
    /// </summary>
    static List<Unit> Units(SRRWGame game)
    {
        var units = new List<Unit>();
        game.PlayerSquad.GetListOfUnits(ref units);
        return units;
    }

    [Fact]
    public void AResurrectionEventRevivesTheChosenUnitWoundedAndTellsOfItOnce()
    {
        var game = Play.NewGame();
        Play.OpenMap(game);
        var unit = Units(game)[1];
        unit.CurrentHealth = 0;
        game.EventDirector.TriggerEvent(game.GenerateEvent("ev_revive", EventStage.EventPriority.MissionTrigger));
        game.EventDirector.ActiveEvent.OnResurrectUnitSelected(unit);
        // The revived health is a percentage of maximum health: a maximum of 80 with a modifier of
        // 50 expects 80 * 50 / 100 = 40.
        Assert.Equal(unit.MaximumHealth * game.Rules.reviveHealthModifier / 100, unit.CurrentHealth);
        Assert.Contains(unit.Traits, t => t.Trait.TraitData.id == "tr_wounded");
        // The first revive leads into the ev_first_revive stage, closed by its first option; after
        // the second revive below no event is active, so that stage is shown once.
        Assert.Equal("ev_first_revive", game.EventDirector.ActiveEvent.ID);
        game.EventDirector.ActiveEvent.EventOptions[0].Select();

        unit.CurrentHealth = 0;
        game.EventDirector.TriggerEvent(game.GenerateEvent("ev_revive", EventStage.EventPriority.MissionTrigger));
        game.EventDirector.ActiveEvent.OnResurrectUnitSelected(unit);
        Assert.True(unit.CurrentHealth > 0);
        Assert.False(game.EventDirector.HasActiveEvent);
    }

    [Fact]
    public void BreachingABlockadeTakesTheSquadThroughTheGate()
    {
        var game = Play.NewMission("pl_outpost");
        var map = Play.OpenMap(game);
        var gate = map.Areas.SelectMany(a => a.Doors).SelectMany(d => d.BlockingTasks).Single(t => t.MapTaskData.id == "task_gate");   // the guard post's block on the gate
        var door = game.PlayerSquad.CurrentArea.Doors[0];
        var otherDoor = map.FindOtherDoor(door);
        game.TravelThroughDoor(door, otherDoor.MapArea, otherDoor);
        // The first door leads into the area holding the gate's door, so the gate task can be
        // performed from there.
        Assert.Same(gate.MapDoor.MapArea, game.PlayerSquad.CurrentArea);
        Assert.True(Play.Until(() => GameController.FindInScene().MapController.CurrentStateName == "OpenedMapState"));   // the clock has moved on

        // Performing the blocked task raises a blockade event, and its first option carries the
        // squad through the gate.
        game.PerformTask(gate);
        var blockade = game.EventDirector.ActiveEvent;
        Assert.Equal(EventStage.EventType.Blockade, blockade.Type);
        blockade.EventOptions[0].Select();
        Assert.Same(map.FindOtherDoor(gate.MapDoor).MapArea, game.PlayerSquad.CurrentArea);
        // Every hour on the clock must come from the three crossings: a door cost of 1, an option
        // cost of 2 and a gate cost of 1 expect 4 hours.
        Assert.Equal(door.TimeCost + blockade.EventOptions[0].EventOptionData.timeCost + gate.MapDoor.TimeCost, game.ActiveMission.Clock.HoursElapsed);
    }

    [Fact]
    public void ACutsceneSetsThePlayerSquadAgainstTheAdversaryOfItsRank()
    {
        var game = Play.NewGame();
        Play.OpenMap(game);
        game.EventDirector.TriggerEvent(game.GenerateEvent("ev_cutscene", EventStage.EventPriority.MissionTrigger));
        var cutscene = game.EventDirector.ActiveEvent;
        // The player squad stands on the left and the rank_captain adversary on the right; the
        // cutscene's unit slots may hold null entries, so the check skips them.
        Assert.Same(game.PlayerSquad, cutscene.LeftSquad);
        Assert.Same(game.AdversaryHierarchy.GetRank("rank_captain").Adversary, cutscene.RightAdversary);
        Assert.Contains(cutscene.RightCutsceneUnits, u => u != null && u.UnitData.id == "adv_captain");
    }
}
