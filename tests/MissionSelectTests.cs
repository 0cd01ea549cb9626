using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.UI;
using Xunit;

public class MissionSelectTests
{
    [Fact]
    public void SelectingAPlanetThenAMissionBeginsThatMission()
    {
        var game = Play.NewGame(GameController.NewGameType.NonTutorial);
        game.LeaveRebelBase();
        Assert.Null(game.ActiveMission);
        var planet = game.CurrentPlanetSet.Planets[0];
        Assert.Equal("overlord", game.GetUnitClassDataForUnit(planet.BossSquad.leaderID).id);
        game.SelectPlanet(planet, false, null);
        Assert.Same(planet, game.CurrentPlanetSet.SelectedPlanet);
        Assert.True(game.CanStartCamaraderieGame());
        game.CurrentCamaraderieGame.EndGame();
        Assert.Null(game.CurrentCamaraderieGame);
        Assert.True(game.IsOnMission());
        Assert.Contains(game.ActiveMission.MissionData, planet.Missions);
    }

    [Fact]
    public void APlanetOnceChosenStaysChosen()
    {
        var game = Play.NewGame(GameController.NewGameType.NonTutorial);
        game.LeaveRebelBase();
        Assert.False(game.CanStartCamaraderieGame());
        var planets = game.CurrentPlanetSet.Planets;
        game.SelectPlanet(planets[0], false, null);
        var camp = game.CurrentCamaraderieGame;
        game.SelectPlanet(planets[1], false, null);
        Assert.Same(planets[0], game.CurrentPlanetSet.SelectedPlanet);
        Assert.Same(camp, game.CurrentCamaraderieGame);
        camp.EndGame();
        Assert.Contains(game.ActiveMission.MissionData, planets[0].Missions);
    }
}
