// Tutorials (job 25): a tutorial triggered in the Game scene opens the takeover with its pages (TutorialTakeovers/<name>);
// its close button finishes the tutorial, which the game menu's tutorials list then shows.
using System.IO;
using System.Reflection;
using Peltetix.SRRW.UI;
using UnityEngine;
using Xunit;
using static Play;

public class TutorialTests
{

    [Fact]
    public void ATriggeredTutorialOpensItsTakeoverAndClosingItFinishesIt()
    {
        // Tutorials are triggered only once a map composition exists and the game is not waiting.
        var game = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentMapComposition != null && !c.Game.Waiting).Game;
        var takeover = Object.FindObjectOfType<TutorialTakeoverController>();
        var panel = takeover.View.TutorialTakeoverPanel;
        game.TriggerTutorial(game.Rules.tutorialFrontBackCombat);
        Frames(60);
        Assert.Equal("TutorialTakeoverActiveState", State(takeover));
        Assert.Equal("tt_front_back", panel.TutorialAddress);
        Assert.Equal(2, panel.Asset.pages.Count);   // the front row's page, then the back row's
        Assert.False(panel.IsLastPage);
        Assert.Contains("pageCounterText: 1/2\n", Screen());
        // The close button stays hidden until the last page, so the tutorial cannot be finished
        // early.
        Assert.False(Field<NavigableButton>(panel, "closeButton").IsVisible);

        Click(Field<NavigableButton>(panel, "nextButton"));
        Frames(30);
        Assert.True(panel.IsLastPage);
        Assert.Contains("pageCounterText: 2/2\n", Screen());
        Click(Field<NavigableButton>(panel, "closeButton"));
        Frames(60);
        Assert.Equal("TutorialTakeoverHiddenState", State(takeover));
        Assert.False(game.HasPendingTutorial());
        // Closing on the last page records the tutorial as seen, which is what stops it opening
        // again below.
        Assert.Equal(new[] { "tt_front_back" }, game.GetAllTutorialsSeen());
        Assert.DoesNotContain("pageCounterText", Screen());

        game.TriggerTutorial(game.Rules.tutorialFrontBackCombat);   // once seen, not again
        Frames(10);
        Assert.Equal("TutorialTakeoverHiddenState", State(takeover));
    }
}
