using System;
using System.IO;
using System.Threading;
using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Peltetix.SRRW.Engine.Combat;

public class CombatTests
{
    // A new game's squad engaging sq_grunts (two grunts in front, Z1 and Z2, and a gunner behind, Y1) as on the
    // map: the enemy squad's encounter event comes up, and its first option fights.
    static Combat Start(out SRRWGame game)
    {
        game = Play.NewGame();
        game.PlayerSquad.EngageSquad(game.GetOrGenerateEnemySquad("sq_grunts"));
        game.EventDirector.ActiveEvent.EventOptions[0].Select();
        return game.ActiveCombat;
    }

    static CombatUnitPower PowerOf(CombatUnit unit, string powerID) => unit.Powers.First(p => p.Power.Power.ID == powerID);

    // Processes the combat's events as the combat screen does until `stop` is next: when the player is asked
    // to schedule, each ready hero uses the power `choose` gives it on the target's position, or waits.
    internal static CombatEvent RunUntil(Combat combat, Func<CombatEvent, bool> stop, Func<CombatUnit, (CombatUnitPower power, CombatUnit target)?> choose)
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

    // The scene root's GameController playing the game: StartGame makes it the pending game, which the
    // GameController of the next scene loaded takes up (the Title scene holds one).
    static GameController ControllerOf(SRRWGame game)
    {
        Play.Start(game, c => true, "Title");
        SceneManager.LoadScene("Title");
        StandIn.Frame();
        return GameController.FindInScene();
    }

    // GameController.RewindSave; the save is written in the background (a save asked for while one is being
    // written is skipped): wait for it, as the frames of a round do.
    static void RewindSave(GameController controller, int round)
    {
        var path = GameController.GetSavePath(round % 2 == 0 ? GameController.REWINDSAVE_EVEN_FILENAME : GameController.REWINDSAVE_ODD_FILENAME);
        var before = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        controller.RewindSave(round);
        Assert.True(SpinWait.SpinUntil(() => File.Exists(path) && File.GetLastWriteTimeUtc(path) > before, 5000));
        Thread.Sleep(50);
    }

    [Fact]
    public void RewindLoadsTheCombatBackToTheStartOfThePreviousRound()
    {
        var combat = Start(out var game);
        var controller = ControllerOf(game);
        Assert.Equal(game, controller.Game);
        var wolf = combat.GetUnitAtPosition(Position.A1);
        Func<CombatUnit, (CombatUnitPower, CombatUnit)?> slashZ1 = u => u == wolf ? (PowerOf(wolf, "pw_slash"), combat.GetUnitAtPosition(Position.Z1)) : null;
        var grunt = combat.GetUnitAtPosition(Position.Z1).Unit;

        // As the CombatController does: a rewind save when the combat is configured and at each next round.
        RewindSave(controller, combat.Time.Rounds + 1);
        var nextRound = RunUntil(combat, e => e is NextRoundEvent, slashZ1);
        RewindSave(controller, combat.Time.Rounds + 1);
        float health = grunt.CurrentHealth, shield = grunt.CurrentShield;
        combat.ProcessCombatEvent(nextRound);
        nextRound = RunUntil(combat, e => e is NextRoundEvent, slashZ1);
        RewindSave(controller, combat.Time.Rounds + 1);
        combat.ProcessCombatEvent(nextRound);
        Assert.True(grunt.CurrentHealth < health);

        controller.RewindLoad(combat.Time.Rounds); // CombatController.Rewind in round 2
        SceneManager.LoadScene("Title");
        StandIn.Frame();
        var rewound = GameController.FindInScene().Game.ActiveCombat;
        Assert.Equal(1, rewound.Time.Rounds);
        Assert.Equal(health, rewound.GetUnitAtPosition(Position.Z1).Unit.CurrentHealth);
        Assert.Equal(shield, rewound.GetUnitAtPosition(Position.Z1).Unit.CurrentShield);
        Assert.IsType<NextRoundEvent>(rewound.GetNextCombatEvent());
        RunUntil(rewound, e => e is ExecutePowerEvent, u => u.Position == Position.A1 ? (PowerOf(u, "pw_slash"), rewound.GetUnitAtPosition(Position.Z1)) : null);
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
        var ev = RunUntil(combat, e => Executes(e, slash), u =>
        {
            if (u != wolf) return null;
            estimate = slash.EstimateResultsAgainstTarget(grunt, combat.Time + 10); // the preview shown while targeting
            return (slash, grunt);
        });
        Assert.All(combat.EnemyTeam.Units, u => Assert.Equal(CombatUnit.UnitState.Executing, u.State)); // the AI has scheduled its units
        combat.ProcessCombatEvent(ev);

        // 12.5 damage: 5 taken by the shield, 5 held by the armor (only armor damage wears armor), 2.5 to health, and the melee 10.
        Assert.Equal(0, grunt.Unit.CurrentShield);
        Assert.Equal(5, grunt.Unit.CurrentArmor);
        Assert.Equal(Mathf.Round(health - 2.5f - 10), grunt.Unit.CurrentHealth);
        Assert.Equal(health - grunt.Unit.CurrentHealth, estimate.healthDelta);
        Assert.Equal(5, estimate.shieldDelta);
    }

    [Fact]
    public void AnEnemyHitThatPassesAHerosShieldsTakesHealth()
    {
        // the game's random numbers seeded: the grunts' first hit on the wolf in the round is a bite
        Combat combat = null;
        CombatUnit wolf = null;
        CombatEvent bite = null;
        Play.Seeded(() =>
        {
            combat = Start(out _);
            wolf = combat.GetUnitAtPosition(Position.A1);
            wolf.Unit.CurrentShield = 0;
            wolf.Unit.CurrentHealth = 90; // the grunts go for the lowest health
            bite = RunUntil(combat, e => e is ExecutePowerEvent x && x.powerExecution.power.Power.Power.ID == "pw_bite", u => null);
        });
        Assert.Equal(wolf, ((ExecutePowerEvent)bite).powerExecution.target);
        combat.ProcessCombatEvent(bite);

        // pw_bite: 170-190% of the grunt's damage 10, the round's first hit on him +25% (first strike): 21.25-23.75, 20 held by the armor.
        Assert.Equal(20, wolf.Unit.CurrentArmor);
        Assert.InRange(wolf.Unit.CurrentHealth, 86, 89);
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

    [Fact]
    public void TheAIAimsAtTheTargetItsActionPrefers()
    {
        var combat = Start(out _);
        var bear = combat.GetUnitAtPosition(Position.A2);
        bear.Unit.CurrentHealth = 30;
        RunUntil(combat, e => e is ScheduleUnitsEvent s && s.team == combat.PlayerTeam, u => null);
        // ca_grunt: pw_bite on the hero with the lowest health
        foreach (var grunt in new[] { Position.Z1, Position.Z2 }.Select(combat.GetUnitAtPosition))
        {
            Assert.Equal("pw_bite", grunt.CurrentPowerExecution.power.Power.Power.ID);
            Assert.Equal(bear, grunt.CurrentPowerExecution.target);
            Assert.Equal(bear.Position, Assert.Single(grunt.CurrentPowerExecution.GetTargetGroup()));
        }
    }

    [Fact]
    public void WhenEveryHeroDiesTheCombatIsLost()
    {
        var combat = Start(out var game);
        foreach (var hero in combat.PlayerTeam.Units)
        {
            hero.Unit.CurrentShield = 0;
            hero.Unit.CurrentArmor = 0;
            hero.Unit.CurrentHealth = 1;
        }
        Squad defeatedBy = null;
        game.OnCombatDefeat += (c, squad) => defeatedBy = squad;

        RunUntil(combat, e => combat.Finished, u => null);
        Assert.Equal(ResultType.Defeat, combat.Result);
        Assert.All(combat.GetPlayerUnits(), u => Assert.Equal(CombatUnit.UnitState.Dead, u.State));
        game.BeginEndingCombat(); // the combat screen then shows its defeat panel
        Assert.Equal(combat.EnemyTeam.Squad, defeatedBy);
    }

    // The beacon's fight against the tutorial's captain (an adversary, with the retreat power of his class): whole, he
    // fights; wounded past the rules' retreat threshold (his missing health, in percent, above 50), he retreats (job 19).
    [Fact]
    public void AWoundedAdversaryRetreatsFromTheFight()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        game.PerformTask(map.FindTask("task_beacon"));
        game.EventDirector.ActiveEvent.EventOptions[0].Select();
        var combat = game.ActiveCombat;
        var captain = combat.EnemyTeam.Units.First(u => u.Unit == u.Unit.Squad.AdversaryUnit);
        var retreat = captain.Powers.First(p => p.Power.Retreat);

        var ev = RunUntil(combat, e => e is ExecutePowerEvent x && x.powerExecution.power.Unit == captain, u => null);
        Assert.NotSame(retreat, ((ExecutePowerEvent)ev).powerExecution.power);
        captain.Unit.CurrentHealth = captain.Unit.MaximumHealth * 0.4f;
        combat.ProcessCombatEvent(RunUntil(combat, e => Executes(e, retreat), u => null));   // his next turn
        Assert.True(combat.EnemyTeam.HasUnitRetreated);
        Assert.DoesNotContain(captain, combat.EnemyTeam.Units);
    }

    [Fact]
    public void ASquadThatCannotPayForTheRetreatStaysInTheCombat()
    {
        var combat = Start(out var game);
        var credits = game.GetResourceType("credits");
        game.ChangePlayerResources("credits", 5 - game.PlayerResources[credits]); // less than the retreat cost, 10
        RunUntil(combat, e => e is ScheduleUnitsEvent s && s.team == combat.PlayerTeam && combat.Time.Rounds == 1, u => null);

        Assert.False(combat.CanPlayerRetreat());
        combat.BeginPlayerRetreat();
        Assert.Equal(5, game.PlayerResources[credits]);
        Assert.False(combat.IsPlayerRetreating());
        Assert.All(combat.PlayerTeam.Units, u => Assert.Equal(CombatUnit.UnitState.Ready, u.State));
    }

    [Fact]
    public void AGuardTakesTheHitsAimedAtTheUnitItGuards()
    {
        var combat = Start(out _);
        CombatUnit wolf = combat.GetUnitAtPosition(Position.A1), bear = combat.GetUnitAtPosition(Position.A2);
        var guard = PowerOf(bear, "pw_guard");
        wolf.Unit.CurrentHealth = 40; // the grunts go for the lowest health
        float wolfShield = wolf.Unit.CurrentShield, bearShield = bear.Unit.CurrentShield;

        var bite = RunUntil(combat, e => e is ExecutePowerEvent x && x.powerExecution.power.Power.Power.ID == "pw_bite", u => u == bear ? (guard, wolf) : null);
        Assert.Equal(wolf, ((ExecutePowerEvent)bite).powerExecution.target);
        combat.ProcessCombatEvent(bite);
        Assert.Equal(wolfShield, wolf.Unit.CurrentShield);
        Assert.True(bear.Unit.CurrentShield < bearShield);
    }

    // The wolf and the bear's combo (combo_wolf_bear, as the camp's unlock gives it) scheduled on Z1; the game is saved
    // (GameController.Save on its game) and loaded back, and the wolf's combo is then cancelled: both heroes are free again.
    [Fact]
    public void AComboScheduledBeforeASaveIsCancelledForBothHeroesAfterTheLoad()
    {
        var game = Play.NewGame();
        var heroes = new System.Collections.Generic.List<Unit>();
        game.PlayerSquad.GetListOfUnits(ref heroes);
        Unit wolfUnit = heroes.First(u => u.UnitData.id == "hero_wolf"), bearUnit = heroes.First(u => u.UnitData.id == "hero_bear");
        var combo = new Combo(game.GetComboData("combo_wolf_bear"), wolfUnit, bearUnit);
        wolfUnit.UnlockCombo(combo);
        bearUnit.UnlockCombo(combo);
        game.ChangePlayerResources("focus", 2); // pw_combo's cost: 2 squad focus
        game.PlayerSquad.EngageSquad(game.GetOrGenerateEnemySquad("sq_grunts"));
        game.EventDirector.ActiveEvent.EventOptions[0].Select();
        var combat = game.ActiveCombat;
        var wolf = combat.GetUnitAtPosition(Position.A1);
        var strike = wolf.Powers.First(p => p.Power.IsComboPower);
        var ev = RunUntil(combat, e => e is ScheduleUnitsEvent s && s.team == combat.PlayerTeam, u => null);
        strike.Schedule(strike.GetValidTargets().First(g => g.Contains(Position.Z1)));
        combat.ProcessCombatEvent(ev);
        RunUntil(combat, e => wolf.State == CombatUnit.UnitState.Executing, u => null);

        var loaded = Play.Reloaded(game).ActiveCombat;
        var bear = loaded.GetUnitAtPosition(Position.A2);
        Assert.Equal(CombatUnit.UnitState.Executing, bear.State);
        Assert.True(loaded.GetUnitAtPosition(Position.A1).UnschedulePowerExecution());
        Assert.Equal(CombatUnit.UnitState.Ready, bear.State);
    }

    // The patrol beaten by each hero's attack on the first enemy it can reach, then the game saved (GameController.Save on its
    // game) and loaded back before the combat's end is taken: the loaded combat is still won, and its end pays the rewards.
    [Fact]
    public void ACombatWonBeforeASaveIsStillWonAfterTheLoadAndPaysItsRewards()
    {
        var combat = Start(out var game);
        RunUntil(combat, e => combat.Finished, u => u.Powers.FirstOrDefault(p => p.Power.Power.ID is "pw_slash" or "pw_shoot" && p.IsUsable()) is { } attack
            ? (attack, combat.GetUnitAtPosition(attack.GetValidTargets().First().First())) : null);
        Assert.Equal(ResultType.Victory, combat.Result);

        var loaded = Play.Reloaded(game);
        Assert.Equal(ResultType.Victory, loaded.ActiveCombat.Result);
        var credits = loaded.GetResourceType("credits");
        int before = loaded.PlayerResources[credits];
        loaded.BeginEndingCombat();
        Assert.Equal(before + 10, loaded.PlayerResources[credits]); // rw_combat: credits 10
    }
}
