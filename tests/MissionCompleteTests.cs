using Peltetix.SRRW.Engine;
using Xunit;

public class MissionCompleteTests
{
    [Fact]
    public void AWonMissionRewardsThePlayerAndEndsForMissionSelection()
    {
        var game = Play.NewGame();
        var before = game.PlayerResources.ToString();
        var mission = game.ActiveMission;

        mission.TriggerMissionSuccess();
        Assert.Equal(Mission.MissionState.MissionSuccess, mission.State);
        // the mission's success event first: its popup's option picked, as EventController's DefaultEventPopupOption does
        Assert.True(game.EventDirector.ActiveEvent.EventOptions[0].Select());
        Assert.Null(game.ActiveMission);
        Assert.NotEqual(before, game.PlayerResources.ToString());

        // MissionCompleteController's ExitPlanet: end the mission, then MissionSelection as no mission is active
        Assert.True(game.CanEndMission());
        game.EndMission();
        Assert.Null(game.ActiveMission);
        Assert.False(game.InRebelBase);
    }

    [Fact]
    public void AFailedMissionRestartsTheRebellionInTheRebelBase()
    {
        var game = Play.NewGame();
        var rebellions = game.RebellionCount;

        game.ActiveMission.TriggerMissionFail();
        game.EndMission();
        // GameController.RestartRebellion
        game.ResetGame();
        game.BeginGame();

        Assert.True(game.InRebelBase);
        Assert.Null(game.ActiveMission);
        Assert.Equal(rebellions + 1, game.RebellionCount);
    }
}
