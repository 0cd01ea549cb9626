using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SceneEntryTests
{
    [Fact]
    public void ANewTutorialGameOpensItsMapInTheGameScene()
    {
        var data = Play.Data();
        StandIn.SceneBuilder = Host.Scenes.Build;
        SceneManager.LoadScene("Title");
        StandIn.Frame();
        var game = GameController.PrepareNewGame(data, Play.Maps(), GameController.NewGameType.Tutorial, "Test", "test.peltetix");
        Assert.True(GameController.FindInScene().StartGame(game));

        GameController controller = null;
        for (int i = 0; i < 600 && !(controller != null && controller.MapController.IsOpen); i++)
        {
            StandIn.Frame();
            if (SceneManager.GetActiveScene().name == "Game") controller = GameController.FindInScene();
        }
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        Assert.Same(game, controller.Game);
        Assert.True(controller.MapController.IsOpen);
    }
}
