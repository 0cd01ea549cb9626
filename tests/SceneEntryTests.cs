using Peltetix.SRRW.UI;
using Xunit;

public class SceneEntryTests
{
    [Fact]
    public void ANewTutorialGameLoadsItsMissionMapInTheGameScene()
    {
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentMapComposition != null);
        Assert.NotNull(controller); // the map controller loaded the mission map's composition (OnGameConnected → LoadMap)
        Assert.Equal(controller.Game.ActiveMission.Map, controller.MapController.CurrentMap);
    }

    [Fact]
    public void ANewNonTutorialGameGoesToTheGameSceneForTheRebelBase()
    {
        var controller = Play.StartFromTitle(GameController.NewGameType.NonTutorial, c => c.Game != null);
        Assert.NotNull(controller);
        Assert.True(controller.Game.InRebelBase);
        Assert.Null(controller.Game.ActiveMission);
    }
}
