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
    /// <summary>
    /// Reads the private "state" field, then that state's non-public "substate" field. It gives the
    /// substate's type name, or null if either is missing.
    /// </summary>
    static string Substate(CombatController combat) => Field<object>(combat, "state") is object s && s.GetType().GetField("substate", BindingFlags.Instance | BindingFlags.NonPublic) is FieldInfo f ? f.GetValue(s)?.GetType().Name : null;

    // The tutorial's mission map; the patrol reaches the squad, its encounter's Fight option starts the combat, whose first
    // tutorial holds the CombatController until its takeover is paged through and closed; then the player schedules the first hero.
    static CombatController Engage(out GameController controller)
    {
        controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentStateName == "OpenedMapState");
        var game = controller.Game;
        var combat = controller.CombatController;
        // Single: the tutorial map has exactly one enemy squad.
        game.PlayerSquad.EngageSquad(game.ActiveEnemySquads.Single());
        Frames(30);
        Assert.Equal("ev_encounter", game.EventDirector.ActiveEvent.EventStageData.id);
        game.EventDirector.ActiveEvent.EventOptions[0].Select();
        var takeover = Object.FindObjectOfType<TutorialTakeoverController>();
        // The combat waits in ReadyState while the tutorial takeover is up.
        Assert.True(Until(() => State(combat) == "ReadyState" && takeover.IsToggledOn));
        Assert.Equal("ClosedMapState", controller.MapController.CurrentStateName);
        foreach (var button in new[] { "nextButton", "closeButton" })   // its two pages, then closed
        {
            // Clicked by path, so the click goes through the pointer as a mouse would.
            Assert.True(Host.Commands.Click(StandIn.PathOf(Field<NavigableButton>(takeover.View.TutorialTakeoverPanel, button).gameObject)));
            Frames(10);
        }
        Assert.True(Until(() => Substate(combat) == "SelectActionSubstate"));
        return combat;
    }

    // Each hero in turn: its Slash (the fox: Shoot), the power list's second cell, clicked by its path (the first hero: down to
    // Guard and up again to it, confirmed, as a keyboard does), then the target's world-space cell.
    static void ScheduleAttacks(CombatController combat, System.Func<Combat.Position> target)
    {
        // Indexed by the Combat.Position value cast to int, so the list's order must follow the
        // enum.
        var targets = Field<List<CombatPositionTargetingCellController>>(combat.CombatPositionTargetingController, "worldSpacePositionControllers");
        var list = Field<CombatPowerPanelController>(combat, "combatPowerPanelController").PowerList;
        foreach (var hero in combat.Combat.PlayerTeam.Units)
        {
            Assert.True(Until(() => Substate(combat) == "SelectActionSubstate"));
            // One frame before input lets the power panel take the turn.
            Frames(1);
            if (hero == combat.Combat.PlayerTeam.Units.First())
                foreach (var action in new[] { "UIVertical-", "UIVertical", "UIConfirm" }) { StandIn.PressAction(action); Frames(20); }
            else Assert.True(Host.Commands.Click(StandIn.PathOf(list.gameObject) + "/buttonGroup/powersLeftColumnRoot/powerCellTemplate(Clone)#2"));
            Assert.Equal("SelectTargetSubstate", Substate(combat));
            // A missing highlighted cell gives null and fails here.
            Assert.Contains(list.HighlightedCell?.CombatUnitPower.Power.Power.ID, new[] { "pw_slash", "pw_shoot" });
            // The target is called again for each hero, so the victory test can aim each hero at a
            // different enemy.
            Click(targets[(int)target()]);
        }
    }

    [Fact]
    public void EngagingThePatrolOpensTheCombatScreenWhereClickedPowersResolveInTheRoundAndTheRetreatLeavesIt()
    {
        var combat = Engage(out var controller);
        var grunt = combat.Combat.GetUnitAtPosition(Combat.Position.Z1);
        var wolf = combat.Combat.GetUnitAtPosition(Combat.Position.A1);
        var health = grunt.Unit.CurrentHealth;
        ScheduleAttacks(combat, () => Combat.Position.Z1);
        // The wolf's scheduled strike targets Z1 alone.
        Assert.Equal(Combat.Position.Z1, wolf.CurrentPowerExecution.GetTargetGroup().Single());
        StandIn.HoldAction("FastForward");   // held: the execution runs fast until it is let go
        Assert.True(Until(() => grunt.Unit.CurrentHealth < health, 1200));   // the execution phase resolves them
        Assert.True(controller.WorldController.FastForwardingTimeScale > 1f);
        StandIn.ReleaseAction("FastForward");
        Frames(1);
        // The time scale is back to 1 one frame after the release.
        Assert.Equal(1f, controller.WorldController.FastForwardingTimeScale);
        Assert.True(Until(() => Substate(combat) == "SelectActionSubstate", 4200));   // the next round asks again
        // One round has passed by the time the second is asked for.
        Assert.Equal(1, combat.Combat.Time.Rounds);
        var credits = controller.Game.GetResourceType("credits");
        int before = controller.Game.PlayerResources[credits];
        StandIn.PressAction(CombatInputListener.SIGNAL_PLAYER_RETREAT);   // past the warmup the squad pays and retreats
        Frames(1);
        Assert.True(combat.Combat.IsPlayerRetreating());
        Assert.Equal(before - 10, controller.Game.PlayerResources[credits]);   // retreatCost: credits 10
        StandIn.HoldAction("FastForward");
        // Fast-forwarded, because the two retreat rounds play out before the panel shows.
        Assert.True(Until(() => Substate(combat) == "EndingRetreatSubstate", 6000));   // retreatTurns (2) rounds on: the retreat panel
        StandIn.ReleaseAction("FastForward");
        // 1 round played, plus retreatTurns (2), gives 3.
        Assert.Equal(3, combat.Combat.Time.Rounds);
        Click(Field<CombatRetreatController>(combat, "combatRetreatPanel").CloseButton);
        Assert.True(Until(() => State(combat) == "DisconnectedState"));   // its close goes back to the map
        Assert.False(controller.Game.IsInCombat());
    }

    // The close-up of a hero's strike on the front row: the patrol's gunner in the back row (Y1), not in it, is hidden there,
    // and afterwards shown again in his place.
    [Fact]
    public void APowersCloseUpHidesTheBackRowAndThenPutsItBack()
    {
        var combat = Engage(out var controller);
        var world = controller.WorldController;
        var gunner = world.GetUnitActor(combat.Combat.GetUnitAtPosition(Combat.Position.Y1).Unit.ID);
        var place = Field<List<GameObject>>(world, "unitPositions")[(int)Combat.Position.Y1].transform;
        ScheduleAttacks(combat, () => Combat.Position.Z1);
        Assert.True(Until(() => State(world) == "CombatInterstitialState", 1200));
        Assert.False(gunner.Visible);
        Assert.True(Until(() => State(world) != "CombatInterstitialState", 1200));
        // Same, not just equal: the gunner is put back under his own position's object.
        Assert.Same(place, gunner.transform.parent);
        Assert.True(gunner.Visible);
    }

    // The mouse over an enemy's target cell while a hero picks its target, then the inspection button held: that enemy's info.
    [Fact]
    public void PointingAtAnEnemyThenHoldingInspectShowsThatEnemy()
    {
        var combat = Engage(out _);
        var list = Field<CombatPowerPanelController>(combat, "combatPowerPanelController").PowerList;
        // Picking the second power moves the combat to target selection, where the target cells
        // react to the pointer.
        Assert.True(Host.Commands.Click(StandIn.PathOf(list.gameObject) + "/buttonGroup/powersLeftColumnRoot/powerCellTemplate(Clone)#2"));
        var targets = Field<List<CombatPositionTargetingCellController>>(combat.CombatPositionTargetingController, "worldSpacePositionControllers");
        Assert.True(Host.Commands.Point(StandIn.PathOf(targets[(int)Combat.Position.Z2].gameObject)));
        StandIn.HoldAction(CombatInputListener.ENGAGE_UNIT_INSPECTION_MODE);
        Frames(30);
        Assert.Equal("UnitInfoSubstate", Substate(combat));
        Assert.Same(combat.Combat.GetUnitAtPosition(Combat.Position.Z2), Field<object>(combat, "lastInspectedUnit"));
        Assert.Contains("combatPowerPanelControllerFlipped/unitDescriptionPanel/unitNameText: Grunt Imperial", Screen());
        StandIn.ReleaseAction(CombatInputListener.ENGAGE_UNIT_INSPECTION_MODE);
        // Letting go of inspection returns to target selection.
        Frames(2);
        Assert.Equal("SelectTargetSubstate", Substate(combat));
    }

    // The beacon's fight against the captain: his chatter ("Crush them!") opens the round over the combat; a click on its popup's
    // button closes it, as a mouse does, and the first hero is asked for a power.
    [Fact]
    public void TheCaptainsChatterOpeningTheRoundTakesAClick()
    {
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentStateName == "OpenedMapState");
        var game = controller.Game;
        game.PerformTask(game.PlayerSquad.CurrentMap.FindTask("task_beacon"));
        Frames(30);
        game.EventDirector.ActiveEvent.EventOptions[0].Select();   // Attack
        var popup = Field<AdversaryChatterEventPopup>(controller.EventController, "adversaryChatterEventPopup");
        // The tutorial is closed on every try until the chatter popup is active.
        Assert.True(Until(() => { Play.CloseTutorial(controller); return popup.gameObject.activeSelf; }, 1200));
        Assert.Contains("adversaryChatterEventPopup/phraseText: Crush them!", Screen());
        Frames(60);
        Click(Field<NavigableButton>(popup, "mouseInputButton"));
        Assert.True(Until(() => !popup.gameObject.activeSelf));
        Assert.True(Until(() => Substate(controller.CombatController) == "SelectActionSubstate"));
    }

    [Fact]
    public void VictoryClosesTheCombatScreenAndTheMapGoesOnWithThePostCombatEvent()
    {
        var combat = Engage(out var controller);
        var fight = combat.Combat;
        // Each enemy is left one hit from death (no shield, no armor, 1 health), so every
        // scheduled attack kills.
        foreach (var enemy in fight.EnemyTeam.Units) { enemy.Unit.CurrentShield = 0; enemy.Unit.CurrentArmor = 0; enemy.Unit.CurrentHealth = 1; }
        var game = controller.Game;
        int credits = game.PlayerResources[game.GetResourceType("credits")], tech = game.PlayerResources[game.GetResourceType("tech")];
        // The first living enemy that no hero is already aiming at, so each hero takes a different
        // one.
        ScheduleAttacks(combat, () => fight.EnemyTeam.Units.First(u => u.State != Combat.CombatUnit.UnitState.Dead && !fight.PlayerTeam.Units.Any(h => h.CurrentPowerExecution?.GetTargetGroup().Contains(u.Position) == true)).Position);
        Assert.True(Until(() => Substate(combat) == "EndingVictorySubstate", 3000));
        Frames(60);
        Click(Field<CombatVictoryController>(combat, "combatVictoryPanel").CloseButton);
        Assert.True(Until(() => State(combat) == "DisconnectedState"));
        Assert.False(controller.Game.IsInCombat());
        Assert.Equal("ProcessingMapState", controller.MapController.CurrentStateName);   // the map is back, its events first
        Assert.Equal("ev_post_combat", controller.Game.EventDirector.ActiveEvent.EventStageData.id);
        Assert.Equal(credits + 10, game.PlayerResources[game.GetResourceType("credits")]);   // rw_combat: credits 10, tech 5
        Assert.Equal(tech + 5, game.PlayerResources[game.GetResourceType("tech")]);
        // The beaten squad is gone from the map.
        Assert.DoesNotContain(fight.EnemyTeam.Squad, game.ActiveEnemySquads);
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

    [Fact]
    public void AFightAbandonedToThePatrolThenTheMissionAbandonedOnTheMapShowsTheFailScoreCard()
    {
        Engage(out var controller);
        var view = Field<GameMenuView>(controller.GameMenuController, "view");
        // The dialog's left button confirms the abandon.
        var yes = Field<NavigableButton>(view.SystemDialog, "leftButton");
        // abandoned in combat: a loss, the patrol (no adversary) the player's killer squad, the map back; then on the map: the
        // mission fails, its score card with no adversary on it
        foreach (var context in new[] { "combat", "map" })
        {
            StandIn.PressAction("UIMenu");
            Frames(60);
            Click(view.TopMenuButtons.AbandonMissionButton);
            Frames(30);
            Click(yes);
            // EndsWith accepts any map state whose name ends in OpenedMapState.
            Assert.True(Until(() => !controller.Game.IsInCombat() && controller.MapController.CurrentStateName.EndsWith("OpenedMapState"), 1200), context);
        }
        Assert.True(Until(() => State(controller.MissionCompleteController) == "MissionCompleteScreenScoreCardState"));
        var card = Field<MissionEndView>(controller.MissionCompleteController, "view");
        // No adversary on the card, since the patrol has none.
        Assert.Null(card.GameResults.FailedAdversary);
        Assert.False(Field<GameObject>(card, "adversaryRoot").activeSelf);
    }
}
