// The game menu in the Game scene (job 26 pause, 27 unit details, 28 level-up): the map's menu button opens it over the map.
using System.IO;
using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class GameMenuTests
{
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    static string State(object controller) => Field<object>(controller, "state")?.GetType().Name;
    static string MapState(GameController c) => c.MapController.GetType().GetProperty("State", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c.MapController)?.GetType().Name;
    static void Frames(int n) => Host.Program.Frames(n);
    static void Click(Component c) => Assert.True(Host.Commands.Click(StandIn.PathOf(c.gameObject)), "not clickable: " + c.name);
    static string Screen()
    {
        var w = new StringWriter();
        Host.Commands.Screen(w);
        return w.ToString();
    }
    static GameMenuController Menu => Object.FindObjectOfType<GameMenuController>();
    static GameMenuView View => Field<GameMenuView>(Menu, "view");
    static GameMenuTopMenuButtons TopMenu => View.TopMenuButtons;
    static NavigableButton Yes => Field<NavigableButton>(View.SystemDialog, "leftButton");
    static NavigableButton No => Field<NavigableButton>(View.SystemDialog, "rightButton");

    // The tutorial's mission map, ready for input; the menu button opens the game menu.
    static GameController OpenMenu()
    {
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => MapState(c) == "OpenedMapState");
        Assert.NotNull(controller);
        StandIn.PressAction("UIMenu");
        Frames(60);
        Assert.Equal("GameMenuTopMenuState", State(Menu));
        Assert.Equal("GameMenuOpenedMapState", MapState(controller));
        return controller;
    }

    [Fact]
    public void ThePauseMenuResumesTheMapAndExitsToTheTitleWithASave()
    {
        var controller = OpenMenu();
        Assert.True(TopMenu.AbandonMissionButton.IsVisible && !TopMenu.RewindRoundButton.IsVisible);   // the map context: abandon, no rewind
        Click(TopMenu.ResumeButton);
        Frames(60);
        Assert.Equal("GameMenuHiddenState", State(Menu));
        Assert.Equal("OpenedMapState", MapState(controller));

        StandIn.PressAction("UIMenu");
        Frames(60);
        Click(TopMenu.ExitGameButton);
        Frames(30);
        Assert.Equal("GameMenuExitGamePopupState", State(Menu));
        Click(No);
        Frames(30);
        Assert.Equal("GameMenuTopMenuState", State(Menu));
        Assert.Equal("Game", SceneManager.GetActiveScene().name);

        Click(TopMenu.ExitGameButton);
        Frames(30);
        Click(Yes);
        Assert.NotNull(Play.FramesUntil("Title", c => true));
        Assert.True(File.Exists(PlatformFileSystem.GetSavegamePath("test.peltetix")));   // AutoSave wrote the game before leaving
    }

    [Fact]
    public void AbandoningTheMissionFailsIt()
    {
        var controller = OpenMenu();
        var mission = controller.Game.ActiveMission;
        Click(TopMenu.AbandonMissionButton);
        Frames(30);
        Assert.Equal("GameMenuAbandonMissionPopupState", State(Menu));
        Click(Yes);
        Frames(60);
        Assert.Equal(Mission.MissionState.MissionFail, mission.State);
        Assert.Equal("GameMenuHiddenState", State(Menu));
    }
}
