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
        // No camaraderie game is possible before a planet is chosen.
        Assert.False(game.CanStartCamaraderieGame());
        var planets = game.CurrentPlanetSet.Planets;
        game.SelectPlanet(planets[0], false, null);
        var camp = game.CurrentCamaraderieGame;
        // A second selection is ignored: both the planet and the camp game stay the first ones.
        game.SelectPlanet(planets[1], false, null);
        Assert.Same(planets[0], game.CurrentPlanetSet.SelectedPlanet);
        Assert.Same(camp, game.CurrentCamaraderieGame);
        camp.EndGame();
        // Ending the camp starts one of the chosen planet's missions.
        Assert.Contains(game.ActiveMission.MissionData, planets[0].Missions);
    }

    // The MissionSelection scene for the game, as GameController.TransitionToMissionSelectionScene opens it.
    static MissionSelectionController OpenScene(SRRWGame game)
    {
        // pendingGame is private and static, so it is set by reflection with a null target, as the
        // transition leaves it.
        typeof(GameController).GetField("pendingGame", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, game);
        StandIn.SceneBuilder = Host.Scenes.Build;
        SceneManager.LoadScene("MissionSelection");
        // 300 frames let the scene load and raise its first tutorial.
        Host.Program.Frames(300);
        return Object.FindObjectOfType<MissionSelectionController>();
    }

    // The tutorial the scene shows closed, as its close button does.
    static void CloseTutorial(string address)
    {
        var panel = Object.FindObjectOfType<TutorialTakeoverController>().View.TutorialTakeoverPanel;
        // This checks that the tutorials appear in the expected order.
        Assert.Equal(address, panel.TutorialAddress);
        // Play.Click clicks by the button's scene path, as the host does.
        Play.Click(Play.Field<NavigableButton>(panel, "closeButton"));
        Host.Program.Frames(60);
    }

    // The MissionSelection scene as the rebel base leaves for it (GameController.TransitionToMissionSelectionScene): pick a
    // planet, play a card at the camp on another hero, click him (his hand), leave the camp early, and the Game scene
    // opens on the planet's mission with the post-camp event, then the map, where the campsite is walked to. Each
    // tutorial the scenes raise shows in turn and is closed as its close button does.
    [Fact]
    public void TheSceneLeadsFromThePlanetThroughTheCampToTheMissionsMap()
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
        // The card is picked by its name in the current hand.
        Play.Click(camp.View.UnitHandPanel.CurrentCards.First(c => c.Card.Name == "Bandage"));
        Host.Program.Frames(60);
        // Only cells active in the hierarchy count, and never the hand's own hero.
        var other = Object.FindObjectsOfType<CamaraderieUnitTargetingCell>().First(c => c.gameObject.activeInHierarchy && c.Unit != camp.CurrentHand.Unit);
        Play.Click(other);
        Host.Program.Frames(300);
        // Playing the card spends camp points.
        Assert.Equal(2, game.CurrentCamaraderieGame.PointsRemaining);
        Play.Click(other);   // the hero just bandaged: a click shows his hand
        Host.Program.Frames(60);
        Assert.Same(other.Unit, camp.CurrentHand.Unit);
        // Back from the hand leads to the early-exit dialog.
        StandIn.PressAction("UIBack");
        Host.Program.Frames(60);
        Assert.Equal("CamaraderieExitEarlyState", Play.State(camp));
        // leftButton is private; the Game scene that follows shows it confirms leaving early.
        Play.Click((Component)typeof(SimpleDialogPopup).GetField("leftButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(camp.View.DialogPopup));
        Host.Program.Frames(600);

        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        Assert.Same(game, GameController.FindInScene().Game);
        Assert.Equal("m_forest", game.ActiveMission.MissionData.id);
        Assert.Contains("defaultEventPopup/eventText: The squad breaks camp.\n", Play.Screen());

        // Onward: the squad moves on (a transition, confirmed) and the mission reveals its captain in the hierarchy (its
        // tutorial, his words, his card, the hierarchy's exit); then the map is open to play.
        var map = GameController.FindInScene().MapController;
        var events = GameController.FindInScene().EventController;
        // A local predicate, reused for both waits below.
        bool Idle() => map.IsOpen && !map.IsBusy && events.IsIdle;
        const string popup = "GameController/EventController/defaultEventPopup/navigableButtonGroup/";
        // The first event's option is the template object itself; the later event's option is
        // clicked as its clone.
        Assert.True(Host.Commands.Click(popup + "optionTemplate"));
        Host.Program.Frames(120);
        StandIn.PressAction("UIConfirm");
        Host.Program.Frames(120);
        CloseTutorial("tt_hierarchy");
        Assert.True(Play.Until(() => Play.Field<AdversaryHierarchyChatterPopup>(map, "hierarchyChatterPopup").gameObject.activeSelf));
        Host.Program.Frames(120);
        foreach (var action in new[] { "UIConfirm", "UIBack", "UIBack" }) { StandIn.PressAction(action); Host.Program.Frames(60); }
        Assert.True(Play.Until(Idle));
        Assert.Contains("squadHUDController/playerSquadHUD/squadFocusText: ", Play.Screen());

        // The campsite's Move on brings the briefing: a map cinematic, its text on screen (job 24).
        Play.ClickOnMap("GameController/MapController/mapAssetContainer/forest_v1/a1/p2");
        Assert.True(Play.Until(() => game.EventDirector.HasActiveEvent));
        Host.Program.Frames(60);
        Assert.True(Host.Commands.Click(popup + "optionTemplate(Clone)"));
        Host.Program.Frames(60);
        Assert.Contains("mapScreenTextPanel/primaryText: The Imperium is watching\n", Play.Screen());
        Assert.True(Play.Until(Idle));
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
        // One line from the won planet to each planet of the next set.
        Assert.Equal(2, Object.FindObjectsOfType<PlanetSelectionPlanetLine>().Length);
        Assert.Equal("pl_forest", selection.View.PlanetSelectionPanel.HighlightedPlanet.ID);
        CloseTutorial("tt_mission_select");
        CloseTutorial("tt_planet_select");
        // UIHorizontal and UIHorizontal- move the highlight in opposite directions.
        StandIn.PressAction("UIHorizontal");   // the highlight moves to the set's other planet, and back
        Host.Program.Frames(30);
        Assert.Equal("pl_outpost", selection.View.PlanetSelectionPanel.HighlightedPlanet.ID);
        StandIn.PressAction("UIHorizontal-");
        Host.Program.Frames(30);
        Assert.Equal("pl_forest", selection.View.PlanetSelectionPanel.HighlightedPlanet.ID);
    }
}
