using System;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SceneEntryTests
{
    // From the title, GameController.StartGame with a new game; frames run until the Game scene's controller meets done.
    static GameController StartFromTitle(GameController.NewGameType type, Func<GameController, bool> done)
    {
        var data = Play.Data();
        StandIn.SceneBuilder = Host.Scenes.Build;
        SceneManager.LoadScene("Title");
        StandIn.Frame();
        var game = GameController.PrepareNewGame(data, Play.Maps(), type, "Test", "test.peltetix");
        Assert.True(GameController.FindInScene().StartGame(game));

        GameController controller = null;
        for (int i = 0; i < 600 && !(controller != null && done(controller)); i++)
        {
            StandIn.Frame();
            if (SceneManager.GetActiveScene().name == "Game") controller = GameController.FindInScene();
        }
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        Assert.Same(game, controller.Game);
        return controller;
    }

    [Fact]
    public void ANewTutorialGameOpensItsMapInTheGameScene()
    {
        Assert.True(StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.IsOpen).MapController.IsOpen);
    }

    [Fact]
    public void ANewNonTutorialGameGoesToTheGameSceneForTheRebelBase()
    {
        var controller = StartFromTitle(GameController.NewGameType.NonTutorial, c => c.Game != null);
        Assert.True(controller.Game.InRebelBase);
        Assert.Null(controller.Game.ActiveMission);
    }
}
