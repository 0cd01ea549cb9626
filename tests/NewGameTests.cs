using Xunit;

public class NewGameTests
{
    [Fact]
    public void TutorialGameReachesItsFirstMission()
    {
        var game = Play.NewGame();
        Assert.NotNull(game.ActiveMission);
        Assert.False(game.InRebelBase);
        var units = new System.Collections.Generic.List<Peltetix.SRRW.Engine.Unit>();
        game.PlayerSquad.GetListOfUnits(ref units);
        Assert.True(units.Count >= 3);
    }
}
