// The combat screen (job 18) in the Game scene: the tutorial's patrol engages the squad, the encounter's fight option connects
// the combat to the CombatController, whose phases run in the frame loop; the player schedules powers by clicking the power
// panel's cells and the targets' world-space cells, as a mouse does, and the round resolves them.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Play;

public class CombatScreenTests
{
    static string Substate(CombatController combat) => Field<object>(combat, "state") is object s && s.GetType().GetField("substate", BindingFlags.Instance | BindingFlags.NonPublic) is FieldInfo f ? f.GetValue(s)?.GetType().Name : null;
    static string MapState(GameController c) => c.MapController.GetType().GetProperty("State", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c.MapController)?.GetType().Name;

    static void Click(Component c)
    {
        Assert.True(c.gameObject.activeInHierarchy, c.name + " is not shown");
        foreach (var h in c.GetComponents<IPointerClickHandler>()) h.OnPointerClick(new PointerEventData(EventSystem.current));
    }

    static bool FramesUntil(System.Func<bool> done, int frames = 600)
    {
        for (int i = 0; i < frames && !done(); i++) Frames(1);
        return done();
    }

    // The tutorial's mission map; the patrol reaches the squad, its encounter's Fight option starts the combat, whose first
    // tutorial holds the CombatController until its takeover is paged through and closed; then the player schedules the first hero.
    static CombatController Engage(out GameController controller)
    {
        controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => MapState(c) == "OpenedMapState");
        var game = controller.Game;
        var combat = controller.CombatController;
        game.PlayerSquad.EngageSquad(game.ActiveEnemySquads.Single());
        Frames(30);
        Assert.Equal("ev_encounter", game.EventDirector.ActiveEvent.EventStageData.id);
        game.EventDirector.ActiveEvent.EventOptions[0].Select();
        var takeover = Object.FindObjectOfType<TutorialTakeoverController>();
        Assert.True(FramesUntil(() => State(combat) == "ReadyState" && takeover.IsToggledOn));
        Assert.Equal("ClosedMapState", MapState(controller));
        foreach (var button in new[] { "nextButton", "closeButton" })   // its two pages, then closed
        {
            Assert.True(Host.Commands.Click(StandIn.PathOf(Field<NavigableButton>(takeover.View.TutorialTakeoverPanel, button).gameObject)));
            Frames(10);
        }
        Assert.True(FramesUntil(() => Substate(combat) == "SelectActionSubstate"));
        return combat;
    }

    // Each hero in turn: its Slash (the fox: Shoot), the power list's second cell, clicked by its path (the first hero: down to
    // Guard and up again to it, confirmed, as a keyboard does), then the target's world-space cell.
    static void ScheduleAttacks(CombatController combat, System.Func<Combat.Position> target)
    {
        var targets = Field<List<CombatPositionTargetingCellController>>(combat.CombatPositionTargetingController, "worldSpacePositionControllers");
        var list = Field<CombatPowerPanelController>(combat, "combatPowerPanelController").PowerList;
        foreach (var hero in combat.Combat.PlayerTeam.Units)
        {
            Assert.True(FramesUntil(() => Substate(combat) == "SelectActionSubstate"));
            Frames(1);
            if (hero == combat.Combat.PlayerTeam.Units.First())
                foreach (var action in new[] { "UIVertical-", "UIVertical", "UIConfirm" }) { StandIn.PressAction(action); Frames(20); }
            else Assert.True(Host.Commands.Click(StandIn.PathOf(list.gameObject) + "/buttonGroup/powersLeftColumnRoot/powerCellTemplate(Clone)#2"));
            Assert.Equal("SelectTargetSubstate", Substate(combat));
            Assert.Contains(list.HighlightedCell?.CombatUnitPower.Power.Power.ID, new[] { "pw_slash", "pw_shoot" });
            Click(targets[(int)target()]);
        }
    }

    [Fact]
    public void EngagingThePatrolOpensTheCombatScreenWhereClickedPowersResolveInTheRound()
    {
        var combat = Engage(out var controller);
        var grunt = combat.Combat.GetUnitAtPosition(Combat.Position.Z1);
        var wolf = combat.Combat.GetUnitAtPosition(Combat.Position.A1);
        var health = grunt.Unit.CurrentHealth;
        ScheduleAttacks(combat, () => Combat.Position.Z1);
        Assert.Equal(Combat.Position.Z1, wolf.CurrentPowerExecution.GetTargetGroup().Single());
        StandIn.HoldAction("FastForward");   // held: the execution runs fast until it is let go
        Assert.True(FramesUntil(() => grunt.Unit.CurrentHealth < health, 1200));   // the execution phase resolves them
        Assert.True(controller.WorldController.FastForwardingTimeScale > 1f);
        StandIn.ReleaseAction("FastForward");
        Frames(1);
        Assert.Equal(1f, controller.WorldController.FastForwardingTimeScale);
        Assert.True(FramesUntil(() => Substate(combat) == "SelectActionSubstate", 4200));   // the next round asks again
        Assert.Equal(1, combat.Combat.Time.Rounds);
        StandIn.PressAction(CombatInputListener.SIGNAL_PLAYER_RETREAT);   // past the warmup the squad pays and retreats
        Frames(1);
        Assert.True(combat.Combat.IsPlayerRetreating());
    }

    [Fact]
    public void VictoryClosesTheCombatScreenAndTheMapGoesOnWithThePostCombatEvent()
    {
        var combat = Engage(out var controller);
        var fight = combat.Combat;
        foreach (var enemy in fight.EnemyTeam.Units) { enemy.Unit.CurrentShield = 0; enemy.Unit.CurrentArmor = 0; enemy.Unit.CurrentHealth = 1; }
        ScheduleAttacks(combat, () => fight.EnemyTeam.Units.First(u => u.State != Combat.CombatUnit.UnitState.Dead && !fight.PlayerTeam.Units.Any(h => h.CurrentPowerExecution?.GetTargetGroup().Contains(u.Position) == true)).Position);
        Assert.True(FramesUntil(() => Substate(combat) == "EndingVictorySubstate", 3000));
        Frames(60);
        Click(Field<CombatVictoryController>(combat, "combatVictoryPanel").CloseButton);
        Assert.True(FramesUntil(() => State(combat) == "DisconnectedState"));
        Assert.False(controller.Game.IsInCombat());
        Assert.Equal("ProcessingMapState", MapState(controller));   // the map is back, its events first
        Assert.Equal("ev_post_combat", controller.Game.EventDirector.ActiveEvent.EventStageData.id);
    }

    [Fact]
    public void TheMenuButtonPausesTheCombatInTheCombatsMenuAndResumeGoesBackToTheScheduling()
    {
        var combat = Engage(out var controller);
        var menu = controller.GameMenuController;
        var top = Field<GameMenuView>(menu, "view").TopMenuButtons;
        StandIn.PressAction("UIMenu");
        Frames(60);
        Assert.Equal("PauseState", State(combat));
        Assert.Equal("GameMenuTopMenuState", State(menu));
        Assert.True(top.AbandonMissionButton.IsVisible);
        Assert.False(top.SquadButton.IsVisible || top.RewindRoundButton.IsVisible);   // the combat context: no squad; no rewind in the first round
        Click(top.ResumeButton);
        Frames(60);
        Assert.Equal("GameMenuHiddenState", State(menu));
        Assert.Equal("SelectActionSubstate", Substate(combat));
    }
}
