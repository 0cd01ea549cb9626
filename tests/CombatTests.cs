using System;
using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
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
        Assert.Equal(Mathf.Round(shield - 12.5f), grunt.Unit.CurrentShield); // whole points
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

    [Fact]
    public void RewindLoadsTheCombatBackToTheStartOfTheRound()
    {
        var combat = Start(out var game);
        var wolf = combat.GetUnitAtPosition(Position.A1);
        var slash = PowerOf(wolf, "pw_slash");
        RunUntil(combat, e => e is NextRoundEvent, u => u == wolf ? (slash, combat.GetUnitAtPosition(Position.Z1)) : null);
        // CombatController on the next round: GameController.RewindSave(round + 1) writes the game to rewindsave1
        var path = GameController.GetSavePath(GameController.REWINDSAVE_ODD_FILENAME, true);
        PlatformFileSystem.WriteTextAsync(path, game.Save());
        var grunt = combat.GetUnitAtPosition(Position.Z1).Unit;
        float health = grunt.CurrentHealth, shield = grunt.CurrentShield;
        RunUntil(combat, e => e is NextRoundEvent && combat.Time.Rounds == 2, u => u == wolf ? (slash, combat.GetUnitAtPosition(Position.Z1)) : null);
        Assert.True(grunt.CurrentHealth < health);

        // GameController.RewindLoad(1): the save read back and a game made from it
        var rewound = new SRRWGame(Peltetix.SRRW.Data.GameData.Instance, Play.Maps(), JsonUtility.FromJson<SRRWGameSave>(PlatformFileSystem.ReadAllText(path)), false);
        var again = rewound.ActiveCombat;
        Assert.Equal(1, again.Time.Rounds);
        Assert.Equal(health, again.GetUnitAtPosition(Position.Z1).Unit.CurrentHealth);
        Assert.Equal(shield, again.GetUnitAtPosition(Position.Z1).Unit.CurrentShield);
        Assert.IsType<NextRoundEvent>(again.GetNextCombatEvent());
        RunUntil(again, e => e is ExecutePowerEvent, u => u.Position == Position.A1 ? (PowerOf(u, "pw_slash"), again.GetUnitAtPosition(Position.Z1)) : null);
        Assert.Equal(1, again.Time.Rounds);
        Assert.Equal(0, again.GetPlayerUnits().Count(u => u.State == CombatUnit.UnitState.Dead));
    }

    [Fact]
    public void APowerHitsTheTargetTheHeroChose()
    {
        var combat = Start(out _);
        var fox = combat.GetUnitAtPosition(Position.B1);
        var shoot = PowerOf(fox, "pw_shoot");
        CombatUnit z1 = combat.GetUnitAtPosition(Position.Z1), y1 = combat.GetUnitAtPosition(Position.Y1);
        float z1Shield = z1.Unit.CurrentShield, y1Shield = y1.Unit.CurrentShield;

        combat.ProcessCombatEvent(RunUntil(combat, e => Executes(e, shoot), u => u == fox ? (shoot, y1) : null));
        Assert.True(y1.Unit.CurrentShield < y1Shield);
        Assert.Equal(z1Shield, z1.Unit.CurrentShield); // Z1, the first target the power could take, is untouched
    }

    [Fact]
    public void DamageGoesThroughShieldThenArmorThenHealth()
    {
        var combat = Start(out _);
        var wolf = combat.GetUnitAtPosition(Position.A1);
        var slash = PowerOf(wolf, "pw_slash");
        var grunt = combat.GetUnitAtPosition(Position.Z1);
        grunt.Unit.CurrentShield = 5;
        grunt.Unit.CurrentArmor = 5;
        float health = grunt.Unit.CurrentHealth;

        CombatUnitPower.EstimatedResults estimate = default;
        combat.ProcessCombatEvent(RunUntil(combat, e => Executes(e, slash), u =>
        {
            if (u != wolf) return null;
            estimate = slash.EstimateResultsAgainstTarget(grunt, combat.Time + 10); // the preview shown while targeting
            return (slash, grunt);
        }));

        // 12.5 damage: 5 taken by the shield, 5 held by the armor (only armor damage wears armor), 2.5 to health, and the melee 10.
        Assert.Equal(0, grunt.Unit.CurrentShield);
        Assert.Equal(5, grunt.Unit.CurrentArmor);
        Assert.Equal(Mathf.Round(health - 2.5f - 10), grunt.Unit.CurrentHealth);
        Assert.Equal(health - grunt.Unit.CurrentHealth, estimate.healthDelta);
        Assert.Equal(5, estimate.shieldDelta);
    }

    [Fact]
    public void AHostileEffectLandsOnlyThroughShieldAndArmorThenTicksUntilItExpires()
    {
        var combat = Start(out _);
        CombatUnit wolf = combat.GetUnitAtPosition(Position.A1), bear = combat.GetUnitAtPosition(Position.A2);
        CombatUnit armored = combat.GetUnitAtPosition(Position.Z1), bare = combat.GetUnitAtPosition(Position.Z2);
        armored.Unit.CurrentShield = 0;
        bare.Unit.CurrentShield = 0;
        bare.Unit.CurrentArmor = 0;
        // Both slashes hit executing grunts: critical hits, which bleed (eff_bleed: 5 a round, 2 rounds).
        RunUntil(combat, e => e is EffectTicksEvent, u => u == wolf ? (PowerOf(wolf, "pw_slash"), armored) : u == bear ? (PowerOf(bear, "pw_slash"), bare) : null);
        Assert.Empty(armored.Unit.Effects);
        Assert.Single(bare.Unit.Effects, e => e.Effect.ID == "eff_bleed");

        float health = bare.Unit.CurrentHealth;
        combat.ProcessCombatEvent(combat.GetNextCombatEvent());
        Assert.Equal(health - 5, bare.Unit.CurrentHealth);
        RunUntil(combat, e => e is EffectTicksEvent, u => null);
        combat.ProcessCombatEvent(combat.GetNextCombatEvent());
        Assert.Equal(health - 10, bare.Unit.CurrentHealth);
        RunUntil(combat, e => e is NextRoundEvent, u => null);
        Assert.Empty(bare.Unit.Effects);
        Assert.Empty(bare.Effects);
    }

    [Fact]
    public void AKilledUnitDiesAndItsPowerNeverExecutes()
    {
        var combat = Start(out _);
        var wolf = combat.GetUnitAtPosition(Position.A1);
        var slash = PowerOf(wolf, "pw_slash");
        var grunt = combat.GetUnitAtPosition(Position.Z1);
        grunt.Unit.CurrentHealth = 5;

        var death = RunUntil(combat, e => e is UnitDeathEvent, u => u == wolf ? (slash, grunt) : null);
        Assert.Equal(grunt, Assert.Single(((UnitDeathEvent)death).units));
        combat.ProcessCombatEvent(death);
        Assert.Equal(CombatUnit.UnitState.Dead, grunt.State);
        Assert.False(combat.Finished);

        var bite = PowerOf(grunt, "pw_bite");
        Assert.IsType<NextRoundEvent>(RunUntil(combat, e => Executes(e, bite) || e is NextRoundEvent, u => null));
        Assert.DoesNotContain(slash.GetValidTargets(), g => g.Contains(Position.Z1));
    }
}
