// Adversary hierarchy (jobs 22-23) through the game's calls: the Imperium a new game builds, and the cascades that
// follow an adversary's death or the player's defeat, as the hierarchy view plays them (AdversaryHierarchy.Cascade).
using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.UI;
using Xunit;
using static Peltetix.SRRW.Engine.Combat;

public class HierarchyTests
{
    /// <summary>
    /// Cast to the concrete hierarchy wherever a test calls Cascade; PendingCascade is also read
    /// through the game's own reference.
    /// </summary>
    static AdversaryHierarchy Hierarchy(SRRWGame game) => (AdversaryHierarchy)game.AdversaryHierarchy;

    /// <summary>
    /// The adversary holding a rank at the time of the call; a vacant rank casts to null.
    /// </summary>
    static Adversary At(SRRWGame game, string rankID) => (Adversary)game.AdversaryHierarchy.GetRank(rankID).Adversary;

    /// <summary>
    /// One line per cascade step: type and rank, then '&gt;' and the other rank when there is one,
    /// then the chatter phrase. Promoting rank_lieutenant into rank_captain_2 reads "Promote
    /// rank_lieutenant&gt;rank_captain_2".
    /// </summary>
    static string Describe(IAdversaryHierarchyDelta d) => $"{d.Type} {d.Rank.ID}{(d.Other != null ? ">" + d.Other.ID : "")}{(d.Chatter != null ? " " + d.Chatter.Phrase : "")}";

    [Fact]
    public void NewGameBuildsTheImperiumFromTheRankTable()
    {
        var game = Play.NewGame(GameController.NewGameType.NonTutorial);
        var top = game.AdversaryHierarchy.TopRank;
        Assert.Equal("rank_overlord", top.ID);
        Assert.Equal("Overlord", top.Name);
        // Order matters, since rank_lieutenant is expected under the second captain rank, not the
        // first.
        Assert.Equal(new[] { "rank_captain", "rank_captain_2" }, top.Subordinates.Select(r => r.ID));
        Assert.Equal("rank_lieutenant", top.Subordinates[1].Subordinates.Single().ID);

        var overlord = At(game, "rank_overlord");
        Assert.Equal("adv_overlord", overlord.AdversaryData.id); // the rules' overlord sequence
        Assert.True(overlord.Revealed);
        Assert.Equal("sq_overlord", overlord.GetCurrentSquad().SquadData.id); // tier_boss at the rank's tier
        var captain = At(game, "rank_captain");
        Assert.False(captain.Revealed);
        // Names are drawn from two choices each, so only membership is checked.
        Assert.Contains(captain.FirstName, new[] { "Grax", "Voss" });
        Assert.Contains(captain.LastName, new[] { "the Cruel", "Ironjaw" });
        Assert.Equal("sq_captain", captain.GetCurrentSquad().SquadData.id);
        // Sorted so the check holds whatever order the badges were added in.
        Assert.Equal(new[] { "badge_brute", "badge_cunning" }, captain.Badges.Select(b => b.id).OrderBy(id => id)); // the template's and its generated one
        Assert.Single(captain.GetProgressionUnitTraits().Concat(captain.GetProgressionSquadTraits())); // hierarchy stage 1: one trait
        // The lieutenant rank starts with no progression traits.
        Assert.Empty(At(game, "rank_lieutenant").GetProgressionUnitTraits().Concat(At(game, "rank_lieutenant").GetProgressionSquadTraits()));
    }

    [Fact]
    public void DefeatCascadePromotesTheSubordinateIntoTheVacantRankAndRefillsItsOwn()
    {
        var game = Play.NewGame();
        var hierarchy = Hierarchy(game);
        // Removing the second captain's squad and playing its cascade leaves that rank vacant
        // while the lieutenant keeps no traits.
        game.RemoveEnemySquad(At(game, "rank_captain_2").GetCurrentSquad());
        hierarchy.Cascade(out _);
        var lieutenant = At(game, "rank_lieutenant");
        Assert.Empty(lieutenant.GetProgressionUnitTraits().Concat(lieutenant.GetProgressionSquadTraits()));

        // Abandoning queues a defeat cascade that fills the vacant rank from below. The lieutenant
        // is promoted and speaks, a new adversary is spawned at the lieutenant rank, and main
        // names the promoted one.
        game.AbandonCurrentMission(); // the mission fails
        Assert.Equal(CascadeType.Defeat, hierarchy.PendingCascade);
        var deltas = hierarchy.Cascade(out var main);
        Assert.Equal(new[] { "Promote rank_lieutenant>rank_captain_2", "Chatter rank_captain_2 I rise!", "Spawn rank_lieutenant" }, deltas.Select(Describe));
        Assert.Same(lieutenant, main);
        Assert.Same(lieutenant, At(game, "rank_captain_2"));
        Assert.Single(lieutenant.GetProgressionUnitTraits().Concat(lieutenant.GetProgressionSquadTraits())); // the captain's stage
        // The lieutenant rank now holds a newly spawned adversary.
        Assert.NotSame(lieutenant, At(game, "rank_lieutenant"));
    }

    [Fact]
    public void TheOverlordIsNotKilledWithHisSquad()
    {
        var game = Play.NewGame();
        var overlord = At(game, "rank_overlord");
        // The overlord survives the loss of his squad, and nothing is queued for the hierarchy.
        game.RemoveEnemySquad(overlord.GetCurrentSquad());
        Assert.False(overlord.Killed);
        Assert.Equal(CascadeType.None, game.AdversaryHierarchy.PendingCascade);
    }

    [Fact]
    public void AdversaryThatDefeatedThePlayerUpjumpsIntoAViableRankInTheDefeatCascade()
    {
        var game = Play.NewGame();
        var captain = At(game, "rank_captain");
        var other = At(game, "rank_captain_2");
        game.StartCombatAgainst(captain.GetCurrentSquad(), null, null);
        var combat = game.ActiveCombat;
        // With no shield or armor and 1 health, any hit fells a hero.
        foreach (var hero in combat.PlayerTeam.Units) { hero.Unit.CurrentShield = 0; hero.Unit.CurrentArmor = 0; hero.Unit.CurrentHealth = 1; }
        while (!combat.Finished) // the heroes wait and fall
        {
            var ev = combat.GetNextCombatEvent();
            // Every Ready hero waits on its team's turn, so the heroes never attack and the enemy
            // finishes them.
            if (ev is ScheduleUnitsEvent s && s.team == combat.PlayerTeam)
                foreach (var unit in s.units.Where(u => u.State == CombatUnit.UnitState.Ready)) unit.Wait();
            combat.ProcessCombatEvent(ev);
        }
        Assert.Equal(ResultType.Defeat, combat.Result);
        // Ending the combat takes these two calls in this order; only after both is the captain
        // checked as the player's killer.
        game.BeginEndingCombat();
        game.FinishEndingCombat();
        Assert.True(captain.PlayerKiller);

        game.AbandonCurrentMission();
        var deltas = Hierarchy(game).Cascade(out var main);
        // rank_captain's viable upjump rank holds a concealed adversary: it is killed and the player killer takes its place
        Assert.Equal(new[] { "Kill rank_captain_2", "Promote rank_captain>rank_captain_2", "Chatter rank_captain_2 I rise!", "Spawn rank_captain" }, deltas.Select(Describe));
        // The kill step removes the adversary that held rank_captain_2 before the promotion.
        Assert.Same(other, deltas[0].Adversary);
        Assert.Same(captain, main);
        Assert.Same(captain, At(game, "rank_captain_2"));
        // Taking the higher rank reveals the captain.
        Assert.True(captain.Revealed);
    }

    // The heroes' attacks (slash, shoot) on the first enemy in reach, the adversary last, until the combat ends.
    static void Fight(Combat combat) => CombatTests.RunUntil(combat, e => combat.Finished, unit =>
        (from p in unit.Powers where p.Power.Power.ID is "pw_slash" or "pw_shoot"
         from e in combat.EnemyTeam.Units.OrderBy(e => e.Unit == e.Unit.Squad?.AdversaryUnit)
         where e.State != CombatUnit.UnitState.Dead && p.GetValidTargets().Any(g => g.Contains(e.Position))
         select (p, e)).First());

    [Fact]
    public void AdversaryWhoRetreatedFromTheTutorialFightsHisNextFightToTheDeathAndTheHierarchyShowsIt()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        game.PerformTask(map.FindTask("task_beacon"));
        // The beacon task's event starts the combat once its first option is chosen.
        game.EventDirector.ActiveEvent.EventOptions[0].Select();
        var combat = game.ActiveCombat;
        var captain = At(game, "rank_captain");
        // Every enemy drops to 1 health, then the captain's adversary unit alone is raised to 60.
        foreach (var enemy in combat.EnemyTeam.Units) { enemy.Unit.CurrentShield = 0; enemy.Unit.CurrentArmor = 0; enemy.Unit.CurrentHealth = 1; }
        captain.GetCurrentSquad(true).AdversaryUnit.CurrentHealth = 60; // wounded past the retreat threshold: he retreats (job 19)
        Fight(combat);
        Assert.True(combat.EnemyTeam.HasUnitRetreated);
        Assert.True(captain.HasBadge("badge_unyielding")); // m_tutorial's adversaryRetreatBadges: his retreat threshold +100
        game.BeginEndingCombat();
        game.FinishEndingCombat();

        game.StartCombatAgainst(captain.GetCurrentSquad(), null, null); // met again (the forest's beacon), wounded as before
        combat = game.ActiveCombat;
        // This time the other enemies keep their health; only their shield and armor are removed.
        foreach (var enemy in combat.EnemyTeam.Units) { enemy.Unit.CurrentShield = 0; enemy.Unit.CurrentArmor = 0; }
        captain.GetCurrentSquad(true).AdversaryUnit.CurrentHealth = 60;
        Fight(combat);
        Assert.Equal(ResultType.Victory, combat.Result);
        // The badge from the first retreat keeps him fighting: the enemy team reports no retreat
        // and the combat ends in victory.
        Assert.False(combat.EnemyTeam.HasUnitRetreated);
        game.BeginEndingCombat();
        game.FinishEndingCombat();
        Assert.True(captain.Killed);
        Assert.Equal(1, game.AdversariesKilledDuringRun); // the score card's adversaries killed
        Assert.Equal(CascadeType.Death, game.AdversaryHierarchy.PendingCascade); // WorldController.ExitCombat shows the hierarchy
        // The death cascade only kills: nothing is promoted or spawned, and the rank is left
        // empty.
        var deltas = Hierarchy(game).Cascade(out _);
        Assert.Equal(new[] { "Kill rank_captain Avenge me..." }, deltas.Select(Describe)); // his rank's death chatter
        Assert.Null(game.AdversaryHierarchy.GetRank("rank_captain").Adversary);
    }

    [Fact]
    public void EventsWaitUntilThePendingCascadeHasBeenShown()
    {
        var game = Play.NewGame();
        game.RemoveEnemySquad(At(game, "rank_captain").GetCurrentSquad());
        // The cascade pending from the captain squad's removal holds the event back, so it is
        // queued and not activated.
        game.EventDirector.TriggerEvent(game.GenerateEvent("ev_cache", EventStage.EventPriority.MissionTrigger));
        Assert.False(game.EventDirector.HasActiveEvent);
        Assert.True(game.EventDirector.HasPendingEvents);

        Hierarchy(game).Cascade(out _); // the hierarchy view plays the cascade, then closes
        // Closing the hierarchy after its cascade has played releases the queued event.
        game.FinishClosingHierarchy();
        Assert.Equal("ev_cache", game.EventDirector.ActiveEvent.EventStageData.id);
    }

    [Fact]
    public void WinningTheRunKillsTheOverlordAndRefillsTheImperium()
    {
        var game = Play.NewGame();
        var hierarchy = Hierarchy(game);
        var overlord = At(game, "rank_overlord");
        game.RemoveEnemySquad(At(game, "rank_captain_2").GetCurrentSquad());
        hierarchy.Cascade(out _); // rank_captain_2 left vacant

        game.ActiveMission.TriggerGameSuccess(); // the console's "runwin"
        // A run win queues a victory cascade: the overlord is killed and replaced, then the vacant
        // rank_captain_2 gets a new adversary who speaks.
        Assert.Equal(CascadeType.Victory, hierarchy.PendingCascade);
        var deltas = hierarchy.Cascade(out var main);
        Assert.Equal(new[] { "Kill rank_overlord", "Spawn rank_overlord", "Spawn rank_captain_2", "Chatter rank_captain_2 I rise!" }, deltas.Select(Describe));
        // The kill step carries the success cutscene event.
        Assert.Equal("ev_game_success_base", deltas[0].Cutscene.EventStageData.id); // the rules' rebel base success event
        Assert.Same(overlord, deltas[0].Adversary);
        // The replacement overlord is the cascade's main adversary, holds the top rank and starts
        // revealed.
        Assert.NotSame(overlord, main);
        Assert.Same(main, At(game, "rank_overlord"));
        Assert.True(main.Revealed);
        Assert.NotNull(At(game, "rank_captain_2"));
    }
}
