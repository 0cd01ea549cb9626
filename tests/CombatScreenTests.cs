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

public class CombatScreenTests
{
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    static string State(object controller) => Field<object>(controller, "state")?.GetType().Name;
    static string Substate(CombatController combat) => Field<object>(combat, "state") is object s && s.GetType().GetField("substate", BindingFlags.Instance | BindingFlags.NonPublic) is FieldInfo f ? f.GetValue(s)?.GetType().Name : null;
    static string MapState(GameController c) => c.MapController.GetType().GetProperty("State", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c.MapController)?.GetType().Name;
    static void Frames(int n) => Host.Program.Frames(n);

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

    [Fact]
    public void EngagingThePatrolOpensTheCombatScreenWhereClickedPowersResolveInTheRound()
    {
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => MapState(c) == "OpenedMapState");
        var game = controller.Game;
        var combat = controller.CombatController;
        game.PlayerSquad.EngageSquad(game.ActiveEnemySquads.Single());   // the patrol reaches the squad on the map
        Frames(30);
        Assert.Equal("ev_encounter", game.EventDirector.ActiveEvent.EventStageData.id);
        game.EventDirector.ActiveEvent.EventOptions[0].Select();   // Fight

        // the combat's first tutorial holds the combat until its takeover is closed
        var takeover = Object.FindObjectOfType<TutorialTakeoverController>();
        Assert.True(FramesUntil(() => State(combat) == "ReadyState" && takeover.IsToggledOn));
        Assert.Equal("ClosedMapState", MapState(controller));
        Assert.True(Host.Commands.Click(StandIn.PathOf(Field<NavigableButton>(takeover.View.TutorialTakeoverPanel, "closeButton").gameObject)));
        Assert.True(FramesUntil(() => Substate(combat) == "SelectActionSubstate"));

        var fight = game.ActiveCombat;
        var grunt = fight.GetUnitAtPosition(Combat.Position.Z1);
        var wolf = fight.GetUnitAtPosition(Combat.Position.A1);
        var health = grunt.Unit.CurrentHealth;
        var targets = Field<List<CombatPositionTargetingCellController>>(combat.CombatPositionTargetingController, "worldSpacePositionControllers");
        foreach (var hero in fight.PlayerTeam.Units)   // each hero in turn: its Slash (the fox: Shoot) on the grunt in Z1
        {
            Assert.True(FramesUntil(() => Substate(combat) == "SelectActionSubstate"));
            Click(Object.FindObjectsOfType<CombatPowerCell>().Single(c => c.gameObject.activeInHierarchy && c.CombatUnitPower?.Power.Power.ID is "pw_slash" or "pw_shoot"));
            Assert.Equal("SelectTargetSubstate", Substate(combat));
            Click(targets[(int)Combat.Position.Z1]);
        }
        Assert.Equal(Combat.Position.Z1, wolf.CurrentPowerExecution.GetTargetGroup().Single());
        Assert.True(FramesUntil(() => grunt.Unit.CurrentHealth < health, 1200));   // the execution phase resolves them
    }
}
