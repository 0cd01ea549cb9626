using System;
using System.Linq;
using Peltetix.SRRW.Engine;
using Xunit;
using static Peltetix.SRRW.Engine.Combat;

public class CombatTests
{
    // A new game's squad against sq_grunts (two grunts in front, Z1 and Z2, and a gunner behind, Y1), started as the map does.
    static Combat Start(out SRRWGame game)
    {
        game = Play.NewGame();
        game.StartCombatAgainst(new Squad(game, game.GetEnemySquadData("sq_grunts"), "sq_grunts"), null, null);
        return game.ActiveCombat;
    }

    static CombatUnitPower PowerOf(CombatUnit unit, string powerID) => unit.Powers.First(p => p.Power.Power.ID == powerID);

    // Processes the combat's events as the combat screen does until `stop` is next: when the player is asked
    // to schedule, each ready hero uses the power `choose` gives it on the target's position, or waits.
    static CombatEvent RunUntil(Combat combat, Func<CombatEvent, bool> stop, Func<CombatUnit, (CombatUnitPower power, CombatUnit target)?> choose)
    {
        for (int i = 0; i < 500; i++)
        {
            var ev = combat.GetNextCombatEvent();
            if (stop(ev))
                return ev;
            if (ev is ScheduleUnitsEvent s && s.team == combat.PlayerTeam)
                foreach (var unit in s.units.Where(u => u.State == CombatUnit.UnitState.Ready))
                {
                    var choice = choose(unit);
                    if (choice == null)
                        unit.Wait();
                    else
                        choice.Value.power.Schedule(choice.Value.power.GetValidTargets().First(g => g.Contains(choice.Value.target.Position)));
                }
            combat.ProcessCombatEvent(ev);
        }
        throw new Exception("the combat never got there");
    }

    static bool Executes(CombatEvent ev, CombatUnitPower power) => ev is ExecutePowerEvent x && x.powerExecution.power == power;

    [Fact]
    public void ARoundResolvesThePowerScheduledAgainstItsTarget()
    {
        var combat = Start(out _);
        var wolf = combat.GetUnitAtPosition(Position.A1);
        var grunt = combat.GetUnitAtPosition(Position.Z1);
        var slash = PowerOf(wolf, "pw_slash");
        float health = grunt.Unit.CurrentHealth, shield = grunt.Unit.CurrentShield;

        var ev = RunUntil(combat, e => Executes(e, slash), u => u == wolf ? (slash, grunt) : null);
        Assert.All(combat.EnemyTeam.Units, u => Assert.Equal(CombatUnit.UnitState.Executing, u.State)); // the AI has scheduled its units
        combat.ProcessCombatEvent(ev);

        // pw_slash: 100% of the wolf's damage 10, +25% first strike, all taken by the shield; its melee 10 goes to health.
        Assert.Equal(shield - 12.5f, grunt.Unit.CurrentShield, 0.5f);
        Assert.Equal(health - 10, grunt.Unit.CurrentHealth);
        RunUntil(combat, e => e is NextRoundEvent, u => null);
        combat.ProcessCombatEvent(combat.GetNextCombatEvent());
        Assert.Equal(1, combat.Time.Rounds);
        Assert.Equal(CombatUnit.UnitState.Ready, wolf.State);
    }

    [Fact]
    public void VictoryGivesTheSquadsCombatRewards()
    {
        var combat = Start(out var game);
        foreach (var enemy in combat.EnemyTeam.Units)
        {
            enemy.Unit.CurrentShield = 0;
            enemy.Unit.CurrentArmor = 0;
            enemy.Unit.CurrentHealth = 5;
        }
        var targets = new[] { (Position.A1, "pw_slash", Position.Z1), (Position.A2, "pw_slash", Position.Z2), (Position.B1, "pw_shoot", Position.Y1) }
            .ToDictionary(t => combat.GetUnitAtPosition(t.Item1), t => (PowerOf(combat.GetUnitAtPosition(t.Item1), t.Item2), combat.GetUnitAtPosition(t.Item3)));
        var credits = game.GetResourceType("credits");
        var tech = game.GetResourceType("tech");
        int creditsBefore = game.PlayerResources[credits], techBefore = game.PlayerResources[tech];

        RunUntil(combat, e => combat.Finished, u => targets[u]);
        Assert.Equal(ResultType.Victory, combat.Result);
        Assert.All(combat.EnemyTeam.Units, u => Assert.Equal(CombatUnit.UnitState.Dead, u.State));

        game.BeginEndingCombat();
        game.FinishEndingCombat();
        Assert.Equal(creditsBefore + 10, game.PlayerResources[credits]); // rw_combat: credits 10, tech 5
        Assert.Equal(techBefore + 5, game.PlayerResources[tech]);
        Assert.Null(game.ActiveCombat);
    }

    [Fact]
    public void RetreatCostsItsPriceAndEndsTheCombatAfterTheRetreatTurns()
    {
        var combat = Start(out var game);
        var credits = game.GetResourceType("credits");
        int before = game.PlayerResources[credits];
        Assert.False(combat.CanPlayerRetreat()); // not before the retreat warmup (1 second)

        RunUntil(combat, e => e is ScheduleUnitsEvent s && s.team == combat.PlayerTeam && combat.Time.Rounds == 1, u => null);
        Assert.True(combat.CanPlayerRetreat());
        combat.BeginPlayerRetreat();
        Assert.Equal(before - 10, game.PlayerResources[credits]); // retreatCost: credits 10
        Assert.All(combat.PlayerTeam.Units, u => Assert.Equal(CombatUnit.UnitState.Retreating, u.State));

        RunUntil(combat, e => combat.Finished, u => null);
        Assert.Equal(ResultType.Retreat, combat.Result);
        Assert.Equal(3, combat.Time.Rounds); // retreatTurns: 2
        game.BeginEndingCombat();
        game.FinishEndingCombat();
        Assert.Null(game.ActiveCombat);
    }
}
