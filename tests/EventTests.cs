using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Engine;
using Xunit;

public class EventTests
{
    static int Credits(SRRWGame game) => game.PlayerResources[game.GetResourceType("credits")];

    static List<Unit> Units(SRRWGame game)
    {
        var units = new List<Unit>();
        game.PlayerSquad.GetListOfUnits(ref units);
        return units;
    }

    [Fact]
    public void SelectingAnEventOptionAppliesItsResult()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        var credits = Credits(game);
        game.PerformTask(map.FindTask("task_cache"));
        Assert.True(game.EventDirector.ActiveEvent.EventOptions[0].Select());
        Assert.False(game.EventDirector.HasActiveEvent);
        Assert.Equal(credits + 15, Credits(game));
        Assert.True(game.PlayerInventory.HasEquipment(game.GetEquipmentData("eq_vest")));
        Assert.Null(map.FindTask("task_cache"));
    }

    [Fact]
    public void AHealingEventHealsTheChosenUnitByItsAmount()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        var unit = Units(game)[0];
        unit.CurrentHealth = 1;
        map.AddPendingTask("task_medbay", game.PlayerSquad);
        game.PerformTask(map.FindTask("task_medbay"));
        var healing = game.EventDirector.ActiveEvent;
        Assert.Equal(EventStage.EventType.HealingSelection, healing.Type);
        healing.OnHealUnitSelected(unit);
        Assert.Equal(1 + healing.EventStageData.healUnitAmount, unit.CurrentHealth);
        Assert.False(game.EventDirector.HasActiveEvent);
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
        Assert.Equal(unit.MaximumHealth * game.Rules.reviveHealthModifier / 100, unit.CurrentHealth);
        Assert.Contains(unit.Traits, t => t.Trait.TraitData.id == "tr_wounded");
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
        Assert.Same(gate.MapDoor.MapArea, game.PlayerSquad.CurrentArea);

        game.PerformTask(gate);
        var blockade = game.EventDirector.ActiveEvent;
        Assert.Equal(EventStage.EventType.Blockade, blockade.Type);
        blockade.EventOptions[0].Select();
        Assert.Same(map.FindOtherDoor(gate.MapDoor).MapArea, game.PlayerSquad.CurrentArea);
        Assert.Equal(door.TimeCost + blockade.EventOptions[0].EventOptionData.timeCost + gate.MapDoor.TimeCost, game.ActiveMission.Clock.HoursElapsed);
    }

    [Fact]
    public void AMultipleChoiceRewardGivesTheChosenEquipment()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        game.PerformTask(map.FindTask("task_cache"));
        var option = game.EventDirector.ActiveEvent.EventOptions[0];
        option.Select();
        var choices = option.MultipleChoiceEquipment.ToList();
        Assert.Equal(2, choices.Select(e => e.EquipmentData.id).Distinct().Count());
        option.ChooseEquipmentReward(choices[1]);
        Assert.True(game.PlayerInventory.HasEquipment(choices[1]));
        Assert.False(game.PlayerInventory.HasEquipment(choices[0]));
    }

    [Fact]
    public void ACutsceneSetsThePlayerSquadAgainstTheAdversaryOfItsRank()
    {
        var game = Play.NewGame();
        Play.OpenMap(game);
        game.EventDirector.TriggerEvent(game.GenerateEvent("ev_cutscene", EventStage.EventPriority.MissionTrigger));
        var cutscene = game.EventDirector.ActiveEvent;
        Assert.Same(game.PlayerSquad, cutscene.LeftSquad);
        Assert.Same(game.AdversaryHierarchy.GetRank("rank_captain").Adversary, cutscene.RightAdversary);
        Assert.Contains(cutscene.RightCutsceneUnits, u => u != null && u.UnitData.id == "adv_captain");
    }
}
