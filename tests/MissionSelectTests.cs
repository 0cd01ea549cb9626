using System.Linq;
using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

public class MissionSelectTests
{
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

    // The MissionSelection scene for the game, as GameController.TransitionToMissionSelectionScene opens it.
    static MissionSelectionController OpenScene(SRRWGame game)
    {
        typeof(GameController).GetField("pendingGame", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, game);
        StandIn.SceneBuilder = Host.Scenes.Build;
        SceneManager.LoadScene("MissionSelection");
        Host.Program.Frames(300);
        return Object.FindObjectOfType<MissionSelectionController>();
    }

    // The tutorial the scene shows closed, as its close button does.
    static void CloseTutorial(string address)
    {
        var panel = Object.FindObjectOfType<TutorialTakeoverController>().View.TutorialTakeoverPanel;
        Assert.Equal(address, panel.TutorialAddress);
        Play.Click(Play.Field<NavigableButton>(panel, "closeButton"));
        Host.Program.Frames(60);
    }

    // The MissionSelection scene as the rebel base leaves for it (GameController.TransitionToMissionSelectionScene): pick a
    // planet, play a card at the camp, leave the camp early, and the Game scene opens on the planet's mission with the
    // post-camp event. Each tutorial the scenes raise shows in turn and is closed as its close button does.
    [Fact]
    public void TheSceneLeadsFromThePlanetThroughTheCampToTheMission()
    {
        var game = Play.NewGame(GameController.NewGameType.NonTutorial);
        game.LeaveRebelBase();
        var selection = OpenScene(game);
        Assert.Equal("MissionSelectionPlanetSelectState", Play.State(selection));
        var screen = Play.Screen();
        Assert.Contains("/highlightedPlanetNameText: Verdis", screen);
        Assert.Contains("/bossNameText: Warlord Khet", screen); // the boss preview of the highlighted planet
        CloseTutorial("tt_mission_select");
        CloseTutorial("tt_planet_select");
        Play.Click(selection.View.PlanetSelectionPanel.SelectPlanetButton);
        Host.Program.Frames(600);
        CloseTutorial("tt_camaraderie");

        var camp = Object.FindObjectOfType<CamaraderieController>();
        Assert.Equal("CamaraderieUnitSelectedState", Play.State(camp));
        Play.Click(camp.View.UnitHandPanel.CurrentCards.First(c => c.Card.Name == "Bandage"));
        Host.Program.Frames(60);
        Play.Click(Object.FindObjectsOfType<CamaraderieUnitTargetingCell>().First(c => c.gameObject.activeInHierarchy && c.Unit == camp.CurrentHand.Unit));
        Host.Program.Frames(300);
        Assert.Equal(2, game.CurrentCamaraderieGame.PointsRemaining);
        StandIn.PressAction("UIBack");
        Host.Program.Frames(60);
        Assert.Equal("CamaraderieExitEarlyState", Play.State(camp));
        Play.Click((Component)typeof(SimpleDialogPopup).GetField("leftButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(camp.View.DialogPopup));
        Host.Program.Frames(600);

        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        Assert.Same(game, GameController.FindInScene().Game);
        Assert.Equal("m_forest", game.ActiveMission.MissionData.id);
        Assert.Contains("defaultEventPopup/eventText: The squad breaks camp.\n", Play.Screen());
    }

    // After the tutorial planet is won, the map shows it liberated, joined by lines to the next set's planets, which
    // alone can be picked: the first of them is highlighted.
    [Fact]
    public void AWonPlanetStaysOnTheMapButOnlyTheNextSetCanBePicked()
    {
        var game = Play.NewGame();
        game.ActiveMission.TriggerPlanetSuccess();
        game.EndMission();
        Assert.Equal("ps_main", game.CurrentPlanetSet.ID);
        var selection = OpenScene(game);
        Assert.Equal("MissionSelectionPlanetSelectState", Play.State(selection));
        Assert.Contains("/planetStateText: Planet select planet state liberated", Play.Screen());
        Assert.Equal(2, Object.FindObjectsOfType<PlanetSelectionPlanetLine>().Length);
        Assert.Equal("pl_forest", selection.View.PlanetSelectionPanel.HighlightedPlanet.ID);
        CloseTutorial("tt_mission_select");
        CloseTutorial("tt_planet_select");
        StandIn.PressAction("UIHorizontal");   // the highlight moves to the set's other planet, and back
        Host.Program.Frames(30);
        Assert.Equal("pl_outpost", selection.View.PlanetSelectionPanel.HighlightedPlanet.ID);
        StandIn.PressAction("UIHorizontal-");
        Host.Program.Frames(30);
        Assert.Equal("pl_forest", selection.View.PlanetSelectionPanel.HighlightedPlanet.ID);
    }
}
