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
        game.SelectPlanet(planet, false, null);
        Assert.Same(planet, game.CurrentPlanetSet.SelectedPlanet);
        Assert.True(game.CanStartCamaraderieGame());
        game.CurrentCamaraderieGame.EndGame();
        Assert.Null(game.CurrentCamaraderieGame);
        Assert.True(game.IsOnMission());
        Assert.Contains(game.ActiveMission.MissionData, planet.Missions);
    }
}
