// The Imperium view (jobs 22-23) in the Game scene, as the map shows it: the hierarchy map with an actor at each rank,
// and a cascade played in it (cinematic, chatter, activity log) before the view closes back to the mission map.
using System;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.UI;
using TMPro;
using UnityEngine;
using Xunit;

public class HierarchyViewTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private).GetValue(owner);

    static bool Until(Func<bool> done, int frames = 600)
    {
        for (int i = 0; i < frames && !done(); i++) StandIn.Frame();
        return done();
    }

    // The tutorial's mission map, loaded and open. The view's first opening raises the hierarchy tutorial: it is closed
    // as its takeover's close button does.
    static GameController MissionMap()
    {
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial,
            c => !c.Game.IsLoading && c.MapController.IsOpen && !c.MapController.IsBusy && !c.ScreenTransitionController.TransitionInProgress);
        controller.Game.OnTutorialPending += _ => { controller.Game.FinishPendingTutorial(); controller.TutorialTakeoverController.Toggle(false); };
        return controller;
    }

    static Component ActorOf(MapController map, IAdversary adversary) =>
        (bool)typeof(MapController).GetMethod("HasAdversaryActor", Private).Invoke(map, new object[] { adversary })
            ? (Component)typeof(MapController).GetMethod("GetAdversaryActor", Private).Invoke(map, new object[] { adversary }) : null;

    [Fact]
    public void ImperiumShowsAnAdversaryAtEachRankAndClosesBackToTheMap()
    {
        var controller = MissionMap();
        var map = controller.MapController;
        map.ShowAdversaryHierarchy(true, false); // as the map does for the game menu's Imperium button
        Assert.True(Until(() => map.IsShowingAdversaryHierarchy && !map.IsBusy));
        Assert.Equal("AdversaryHierarchy", map.CurrentMapComposition.name);
        foreach (var rankID in new[] { "rank_overlord", "rank_captain", "rank_captain_2", "rank_lieutenant" })
        {
            var rank = controller.Game.AdversaryHierarchy.GetRank(rankID);
            var point = map.CurrentMapComposition.GetTaskPoint(rankID);
            Assert.Same(rank, point.AdversaryHierarchyRank);
            Assert.Equal(point.transform.position, ActorOf(map, rank.Adversary).transform.position);
        }

        StandIn.PressAction("UIBack");
        Assert.True(Until(() => !map.IsShowingAdversaryHierarchy && map.IsOpen && !map.IsBusy));
        Assert.Equal("forest_v1", map.CurrentMapComposition.name);
    }

    [Fact]
    public void AdversaryKilledInCombatDiesInTheImperiumWithItsLastWords()
    {
        var controller = MissionMap();
        var map = controller.MapController;
        var game = controller.Game;
        var captain = game.AdversaryHierarchy.GetRank("rank_captain_2").Adversary;
        game.RemoveEnemySquad(captain.GetCurrentSquad()); // the combat's victory over the captain's squad
        map.ShowAdversaryHierarchy(false, true); // as WorldController.ExitCombat does for a death cascade

        var chatter = Field<Component>(map, "hierarchyChatterPopup");
        Assert.True(Until(() => chatter.gameObject.activeSelf));
        Assert.Equal(captain.FullName, Field<TextMeshProUGUI>(chatter, "nameText").text);
        Assert.Equal("Avenge me...", Field<TextMeshProUGUI>(chatter, "phraseText").text);
        Assert.True(Until(() => { StandIn.PressAction("UIConfirm"); return !chatter.gameObject.activeSelf; }, 60)); // the player reads on

        var log = Field<Component>(map, "hierarchyActivityLogPanel");
        Assert.True(Until(() => !map.IsShowingAdversaryHierarchy && map.IsOpen && !map.IsBusy)); // the view closes itself
        // the activity log told the kill (its cells are hidden again as the view closes)
        Assert.Equal("Adversary hierarchy activity log killed: " + captain.FullName,
            Field<TextMeshProUGUI>(log.GetComponentsInChildren<AdversaryHierarchyActivityLogCell>(true).Single(), "textMesh").text);
        Assert.Null(game.AdversaryHierarchy.GetRank("rank_captain_2").Adversary);
        Assert.Equal("forest_v1", map.CurrentMapComposition.name);
    }
}
