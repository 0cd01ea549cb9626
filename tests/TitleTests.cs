// Title screen jobs (1 title, 26/29 game menu options from the title, 31 console, 32 achievements, 33 music): the Title
// scene from the host's scene table, run by the stand-in's frame loop and fed input as the host feeds it.
using System.IO;
using System.Reflection;
using Peltetix.SRRW;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Data.Achievements;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class TitleTests
{
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    static string State(object controller) => Field<object>(controller, "state")?.GetType().Name;
    static TitleController Title => Object.FindObjectOfType<TitleController>();
    static GameMenuController GameMenu => Object.FindObjectOfType<GameMenuController>();
    static TitleTopMenuButtons TopMenu => Field<TitleTopMenuButtons>(Title, "topMenuButtons");

    static string Screen()
    {
        var w = new StringWriter();
        Host.Commands.Screen(w);
        return w.ToString();
    }

    static void Frames(int n) => Host.Program.Frames(n);
    static void Click(Component c) => Assert.True(Host.Commands.Click(StandIn.PathOf(c.gameObject)), "not clickable: " + c.name);

    /// <summary>A fresh player (no profile yet) starts the game: the Title scene, as the host starts it.</summary>
    static void StartGame(bool introSeen)
    {
        Play.Data();
        typeof(PlayerProfile).GetField("data", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        PlayerProfile.HasPlayedIntroVideo = introSeen;
        StandIn.SceneBuilder = Host.Scenes.Build;
        SceneManager.LoadScene("Title");
        Frames(30);
    }

    static void ToTopMenu()
    {
        StartGame(true);
        StandIn.PressAction("UIConfirm");
        Frames(60);
        Assert.Equal("TitleScreenTopMenuState", State(Title));
    }

    [Fact]
    public void FirstRunPlaysTheAnimeVideoThenThePromptLeadsToTheTopMenu()
    {
        StartGame(false);
        Assert.Equal("TitleScreenAnimeCinematicState", State(Title));
        Frames(90);   // the trailer plays to its end
        Assert.Equal("TitleScreenStartPromptState", State(Title));
        Assert.Contains(": Press any button", Screen());
        Assert.DoesNotContain(": Play", Screen());

        StandIn.PressAction("UIConfirm");
        Frames(60);
        Assert.Equal("TitleScreenTopMenuState", State(Title));
        var screen = Screen();
        foreach (var label in new[] { "Play", "Options", "Credits", "Exit to desktop", "Version 1.0", "1.3.1.0" }) Assert.Contains(": " + label + "\n", screen);
        Assert.DoesNotContain("Press any button", screen);
    }

    [Fact]
    public void ExitToDesktopAsksFirstAndQuitsOnYes()
    {
        ToTopMenu();
        Click(TopMenu.ExitToDesktopButton);
        Frames(30);
        Assert.Equal("TitleScreenConfirmExitToDesktopState", State(Title));
        Assert.Contains("systemDialog/titleText: Title screen confirm exit to desktop popup title", Screen());
        var dialog = Field<SimpleDialogPopup>(Title, "systemDialog");
        Click(Field<NavigableButton>(dialog, "rightButton"));   // No: back to the menu
        Frames(30);
        Assert.Equal("TitleScreenTopMenuState", State(Title));
        Assert.False(StandIn.QuitRequested);

        Click(TopMenu.ExitToDesktopButton);
        Frames(30);
        Click(Field<NavigableButton>(dialog, "leftButton"));
        Assert.True(StandIn.QuitRequested);
    }
}
