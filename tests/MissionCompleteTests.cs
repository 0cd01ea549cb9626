using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using Xunit;

public class MissionCompleteTests
{
    [Fact]
    public void AWonTutorialRewardsThePlayerAndItsPlanetIsWonForTheNextPlanetSet()
    {
        var game = Play.NewGame();
        var map = Play.OpenMap(game);
        game.PerformTask(map.FindTask("task_cache")); // the tutorial's secondary objective: the supply cache
        Play.CloseEvents(game);
        var mission = game.ActiveMission;

        // Triggered on the mission itself; the state stays MissionSuccess until its event's option
        // is chosen.
        mission.TriggerMissionSuccess();
        Assert.Equal(Mission.MissionState.MissionSuccess, mission.State);
        // the mission's success event first: its popup's option picked, as EventController's DefaultEventPopupOption does; it
        // pays the won tutorial's rewards and wins its planet (a won mission with no next mission could only end in an error)
        Assert.True(game.EventDirector.ActiveEvent.EventOptions[0].Select());
        Assert.Equal(Mission.MissionState.PlanetSuccess, mission.State);
        Assert.Null(game.ActiveMission);
        // the cache's 15 credits and its objective's 5 DNA (taken with it); the success option's rw_mission (tech 10, progress 10,
        // insight 2) and the beacon objective's 5 DNA: a hero's first level-up (job 28), then none left for another's;
        // the planet's success gives back the squad's spent focus
        Assert.Equal("credits=75, dna=10, tech=10, progress=10, insight=2, focus=1", game.PlayerResources.ToString());
        var wolf = game.PlayerSquad.GetUnitByID("hero_wolf");
        // The skill resource held equals one level-up's cost exactly, so the first purchase
        // succeeds and the second fails.
        Assert.Equal(game.GetResourceCostForUnitLevelUp(wolf)[game.SkillResourceType], game.PlayerResources[game.SkillResourceType]);
        Assert.True(game.PurchaseUnitLevelUp(wolf));
        Assert.False(game.PurchaseUnitLevelUp(game.PlayerSquad.GetUnitByID("hero_bear")));

        // MissionCompleteController's ExitPlanet: end the mission, then MissionSelection's planet selection: the next planet set
        Assert.True(game.CanEndMission());
        // Ending the mission clears the squad's map and does not return it to the rebel base.
        game.EndMission();
        Assert.Null(game.PlayerSquad.CurrentMap);
        Assert.False(game.InRebelBase);
        Assert.Equal("ps_main", game.CurrentPlanetSet.ID);
        Assert.Null(game.CurrentPlanetSet.SelectedPlanet);
    }

    [Fact]
    public void AWonMissionOnTheLastPlanetSetWinsTheGame()
    {
        var game = Play.NewMission("pl_outpost");   // ps_main: no next planet set
        var mission = game.ActiveMission;
        mission.TriggerMissionSuccess();
        Assert.True(game.EventDirector.ActiveEvent.EventOptions[0].Select());   // its success event, ev_game_success
        Assert.Equal(Mission.MissionState.GameSuccess, mission.State);   // MissionCompleteController: score card, then RestartRebellion
        Assert.Null(game.ActiveMission);
        Assert.True(game.IsGameOver());
    }

    [Fact]
    public void TheMapsMissionCompleteButtonEndsTheMissionOnceItsLogicAllowsIt()
    {
        // Done once the map controller has reached OpenedMapState.
        var game = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentStateName == "OpenedMapState").Game;
        game.AllowMissionSuccess();   // as the beacon's ml_win does
        // 60 frames run before the button is clicked by path.
        Play.Frames(60);
        Assert.True(Host.Commands.Click("GameController/MapController/notificationPanel/missionCompleteButton"));
        Assert.Equal(Mission.MissionState.MissionSuccess, game.ActiveMission.State);
        // The click leaves the success event as the active one.
        Assert.Equal("ev_mission_success", game.EventDirector.ActiveEvent.EventStageData.id);
    }

    // The player through the screens: the tutorial takeover's close button, Back out of the hierarchy, Confirm elsewhere.
    static void Player(GameController controller)
    {
        var takeover = Object.FindObjectOfType<TutorialTakeoverPanel>();
        // The takeover is closed only while its listener has input and a panel exists;
        // FindObjectOfType gives null otherwise.
        if (controller.ActiveInputListener is TutorialTakeoverInputListener && takeover != null)
        {
            // closeButton is private and read by reflection, so renaming the field breaks this
            // helper.
            var close = (NavigableButton)typeof(TutorialTakeoverPanel).GetField("closeButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(takeover);
            Host.Commands.Click(StandIn.PathOf(close.gameObject));
        }
        else StandIn.PressAction(controller.ActiveInputListener is MapInputListener && controller.MapController.CurrentStateName == "AdversaryHierarchyState" ? "UIBack" : "UIConfirm");
    }

    [Fact]
    public void AFailedMissionOnTheMapEndsThroughTheScoreCardAndTheRebellionRestartsInTheBase()
    {
        var playing = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentStateName == "OpenedMapState");
        var game = playing.Game;
        // Set before the failure, so the score card reads 2.
        game.EnemiesKilledDuringRun = 2;   // as a combat counts its kills; no adversary among them
        game.ActiveMission.TriggerMissionFail();

        int frame = 0;
        string killed = null;   // the score card's enemies-killed line
        // The kills line is read on the first frame its text is non-empty; the player acts every
        // 30th frame so screens settle between presses; done only on a new controller, the
        // restarted Game scene, in the canteen state.
        var restarted = Play.FramesUntil("Game", c => { if (string.IsNullOrEmpty(killed)) killed = Play.Field<TMPro.TMP_Text>(Play.Field<object>(c.MissionCompleteController, "view"), "enemiesKilledText").text; if (++frame % 30 == 0) Player(c); return c != playing && c.MapController.CurrentStateName == "RebelBaseCanteenState"; });
        Assert.NotNull(restarted); // MissionCompleteController: score card, the defeat cascade, GameController.RestartRebellion, the Game scene again
        Assert.Equal("2", killed);
        // The same game object carries over the restart, now on its second rebellion.
        Assert.Same(game, restarted.Game);
        Assert.Equal(2, game.RebellionCount);
        Assert.True(game.InRebelBase);
    }
}
