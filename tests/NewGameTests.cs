using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using Xunit;

public class NewGameTests
{
    [Fact]
    public void TutorialGameReachesItsFirstMission()
    {
        var game = Play.NewGame();
        Assert.NotNull(game.ActiveMission);
        Assert.False(game.InRebelBase);
        var units = new List<Unit>();
        game.PlayerSquad.GetListOfUnits(ref units);
        Assert.True(units.Count >= 3);
    }

    [Fact]
    public void NonTutorialGameStartsInTheRebelBase()
    {
        var game = Play.NewGame(GameController.NewGameType.NonTutorial);
        Assert.True(game.InRebelBase);
        Assert.Null(game.ActiveMission);
        Assert.Equal("ps_main", game.CurrentPlanetSet.ID);
    }
}
