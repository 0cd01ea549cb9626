// The Imperium view (jobs 22-23) in the Game scene, as the map shows it: the hierarchy map with an actor at each rank,
// a cascade or a hierarchy event played in it (cinematic, chatter, activity log, unit info), then back to the mission map.
using System;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.UI;
using TMPro;
using UnityEngine;
using Xunit;
using static Play;

public class HierarchyViewTests
{
    /// <summary>
    /// For MapController's private instance methods, called by reflection.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    // Frames until done. The view's first opening raises the hierarchy tutorial: it is closed as its takeover's close button does.
    static bool Until(Func<bool> done, int frames = 600) => Play.Until(() => { CloseTutorial(GameController.FindInScene()); return done(); }, frames);

    // The game started from the title screen (a new tutorial game when none is given), until its mission map is loaded and
    // open (or only until the Game scene holds it).
    static GameController MissionMap(SRRWGame game = null, bool waitForTheMap = true)
    {
        game ??= Play.NewGame();
        // With waitForTheMap false, the game only has to be this one: the map need not be ready.
        var controller = Start(game, c => { CloseTutorial(c); return c.Game == game && (!waitForTheMap || MapReady(c)); });
        Assert.NotNull(controller);
        return controller;
    }

    /// <summary>
    /// Null when the map has no actor for this adversary. GetAdversaryActor is only called after
    /// HasAdversaryActor confirms one.
    /// </summary>
    static Component ActorOf(MapController map, IAdversary adversary) =>
        (bool)typeof(MapController).GetMethod("HasAdversaryActor", Private).Invoke(map, new object[] { adversary })
            ? (Component)typeof(MapController).GetMethod("GetAdversaryActor", Private).Invoke(map, new object[] { adversary }) : null;

    // The chatter popup: its speaker and words, read on until it closes (the first confirm completes its words).
    static (string name, string phrase) ReadChatter(MapController map)
    {
        var popup = Field<Component>(map, "hierarchyChatterPopup");
        Assert.True(Until(() => popup.gameObject.activeSelf));
        // Read at once: the phrase text already holds the whole words while they are being
        // revealed.
        var said = (Field<TextMeshProUGUI>(popup, "nameText").text, Field<TextMeshProUGUI>(popup, "phraseText").text);
        // At 60 frames a second, 18 frames is 0.3 s, which is six characters in at 0.05 s each.
        Frames(18);   // 0.3 s in: its words are still being revealed (0.05 s a character), a confirm completes them
        StandIn.PressAction("UIConfirm");
        // This wait is expected to time out: the first confirm only completes the words.
        Assert.False(Play.Until(() => !popup.gameObject.activeSelf, 60));   // and the popup stays
        // Confirm is pressed on every poll until the popup closes.
        Assert.True(Until(() => { StandIn.PressAction("UIConfirm"); return !popup.gameObject.activeSelf; }, 60));
        return said;
    }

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
            // Each rank's actor stands on that rank's task point.
            Assert.Equal(point.transform.position, ActorOf(map, rank.Adversary).transform.position);
        }

        Host.Commands.Point(StandIn.PathOf(map.CurrentMapComposition.GetTaskPoint("rank_overlord").gameObject));   // the mouse over a rank shows it
        Assert.True(Until(() => Play.Screen().Contains("hierarchyRankInfoPanel/rankNameText: Overlord\n"), 60));
        Play.Click(Field<FreeLookScreenSpaceUI>(map, "freeLookUI").MouseBackButton);
        Assert.True(Until(() => !map.IsShowingAdversaryHierarchy && MapReady(controller)));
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

        Assert.Equal((captain.FullName, "Avenge me..."), ReadChatter(map));
        Assert.True(Until(() => !map.IsShowingAdversaryHierarchy && MapReady(controller))); // the view closes itself
        // the activity log told the kill (its cells are hidden again as the view closes)
        var log = Field<Component>(map, "hierarchyActivityLogPanel");
        // Inactive cells are included, and Single requires exactly one log entry, the kill.
        Assert.Equal("Adversary hierarchy activity log killed: " + captain.FullName,
            Field<TextMeshProUGUI>(log.GetComponentsInChildren<AdversaryHierarchyActivityLogCell>(true).Single(), "textMesh").text);
        Assert.Null(game.AdversaryHierarchy.GetRank("rank_captain_2").Adversary);
        Assert.Equal("forest_v1", map.CurrentMapComposition.name);
    }

    [Fact]
    public void RankTheMissionRevealsIsShownInTheImperiumWithTheAdversarysInfo()
    {
        var game = Play.NewMission("pl_forest"); // m_forest reveals rank_captain once its map has loaded
        var captain = game.AdversaryHierarchy.GetRank("rank_captain").Adversary;
        // Only the Game scene is waited for, because the Hierarchy event opens the view as the map
        // loads and the chatter is read from there.
        var map = MissionMap(game, false).MapController; // the Hierarchy event opens the view once the map has loaded

        Assert.Equal((captain.FullName, "You found me, rebels."), ReadChatter(map));
        Assert.True(captain.Revealed);
        var info = Field<Component>(map, "adversaryInfoPanel"); // then the adversary who spoke, in the unit info
        Assert.True(Until(() => info.gameObject.activeInHierarchy && Field<TextMeshProUGUI>(info, "unitNameText").text == captain.FullName, 120));
        Assert.Equal("Captain", Field<TextMeshProUGUI>(info, "unitRankText").text);

        StandIn.PressAction("UIBack"); // to the Imperium
        Assert.True(Until(() => map.IsShowingAdversaryHierarchy && !map.IsBusy, 120));
        // Two backs are needed, the first to the Imperium and the second to the map. Only then is
        // the event over.
        StandIn.PressAction("UIBack"); // to the map: the event is over
        Assert.True(Until(() => !map.IsShowingAdversaryHierarchy && MapReady(GameController.FindInScene())));
        Assert.False(game.EventDirector.HasActiveEvent);
    }
}
