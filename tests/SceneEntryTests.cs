using Peltetix.SRRW.UI;
using Xunit;

// GameController.StartGame's routing (the tutorial's mission map: MapViewTests).
public class SceneEntryTests
{
    [Fact]
    public void ANewNonTutorialGameOpensTheRebelBaseCanteenInTheGameScene()
    {
        var controller = Play.StartFromTitle(GameController.NewGameType.NonTutorial, c => c.MapController.CurrentStateName == "RebelBaseCanteenState");
        Assert.NotNull(controller);
        Assert.True(controller.Game.InRebelBase);
        Assert.Null(controller.Game.ActiveMission);
    }
}
