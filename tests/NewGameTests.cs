/*
 * Checks the two new-game types that Play.NewGame builds through GameController.PrepareNewGame.
 * The tutorial goes straight to its mission with three level-1 heroes, while the non-tutorial
 * waits in the rebel base.
 */
using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using Xunit;

public class NewGameTests
{
    [Fact]
    public void TutorialGameReachesItsFirstMission()
    {
        var game = Play.NewGame();
        Assert.Equal("m_tutorial", game.ActiveMission.MissionData.id);   // the tutorial planet's mission
        Assert.False(game.InRebelBase);
        var units = new List<Unit>();
        // GetListOfUnits fills the list passed by ref, so the list is created empty just before.
        game.PlayerSquad.GetListOfUnits(ref units);
        Assert.Equal(new[] { "hero_wolf", "hero_bear", "hero_fox" }, units.Select(u => u.UnitData.id));   // playerSquadA's A1, A2, B1
        Assert.All(units, u => Assert.Equal(1, u.ActualLevel));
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
