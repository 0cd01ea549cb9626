// The game menu in the Game scene (job 26 pause, 27 unit details, 28 level-up): the map's menu button opens it over the map.
using System.IO;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Play;

public class GameMenuTests
{
    static GameMenuController Menu => Object.FindObjectOfType<GameMenuController>();
    /// <summary>
    /// The view sits in the controller's field named view and is read by name through Field on each
    /// access, as are the dialog buttons below.
    /// </summary>
    static GameMenuView View => Field<GameMenuView>(Menu, "view");
    static GameMenuTopMenuButtons TopMenu => View.TopMenuButtons;
    /// <summary>
    /// The system dialog's left button confirms and its right button cancels, as the popups in
    /// these tests use them.
    /// </summary>
    static NavigableButton Yes => Field<NavigableButton>(View.SystemDialog, "leftButton");
    static NavigableButton No => Field<NavigableButton>(View.SystemDialog, "rightButton");

    // The tutorial's mission map, ready for input; the menu button opens the game menu.
    static GameController OpenMenu()
    {
        var controller = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentStateName == "OpenedMapState");
        Assert.NotNull(controller);
        // UIMenu opens the menu; the 60 frames let both state machines settle, and the map must
        // move into its own menu state as well.
        StandIn.PressAction("UIMenu");
        Frames(60);
        Assert.Equal("GameMenuTopMenuState", State(Menu));
        Assert.Equal("GameMenuOpenedMapState", controller.MapController.CurrentStateName);
        return controller;
    }

    [Fact]
    public void ThePauseMenuResumesTheMapAndExitsToTheTitleWithASave()
    {
        var controller = OpenMenu();
        Assert.True(TopMenu.AbandonMissionButton.IsVisible && !TopMenu.RewindRoundButton.IsVisible);   // the map context: abandon, no rewind
        Assert.Contains("buttonGroup/abandonMissionButton/visibilityControlPanel/buttonText: Abandon mission\n", Screen());   // its labelled buttons
        Click(TopMenu.ResumeButton);
        Frames(60);
        Assert.Equal("GameMenuHiddenState", State(Menu));
        Assert.Equal("OpenedMapState", controller.MapController.CurrentStateName);

        StandIn.PressAction("UIMenu");
        Frames(60);
        Click(TopMenu.ExitGameButton);
        Frames(30);
        // Exit first raises a confirmation popup; No must return to the top menu while the Game
        // scene stays loaded.
        Assert.Equal("GameMenuExitGamePopupState", State(Menu));
        Click(No);
        Frames(30);
        Assert.Equal("GameMenuTopMenuState", State(Menu));
        Assert.Equal("Game", SceneManager.GetActiveScene().name);

        Click(TopMenu.ExitGameButton);
        Frames(30);
        Click(Yes);
        // After Yes the frames run until the Title scene holds a controller; any controller found
        // there is accepted.
        Assert.NotNull(Play.FramesUntil("Title", c => true));
        Assert.True(File.Exists(PlatformFileSystem.GetSavegamePath("test.peltetix")));   // AutoSave wrote the game before leaving
        Assert.Null(State(controller.MapController));   // the map's OnDestroy left its menu state without an exception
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

    [Fact]
    public void ExitToDesktopQuitsWithTheGameSaved()
    {
        OpenMenu();
        Click(TopMenu.PCExitToDesktopButton);
        Frames(30);
        Click(Yes);
        // Yes only requests the quit, so the save file is checked after StandIn.Quit has carried
        // it out.
        Assert.True(StandIn.QuitRequested);
        var save = PlatformFileSystem.GetSavegamePath("test.peltetix");
        StandIn.Quit();   // the player quits, as the host does then
        Assert.True(File.Exists(save));
    }

    [Fact]
    public void TheSquadMenuLevelsAUnitUpAndItsDetailsEquipItFromTheInventory()
    {
        var game = OpenMenu().Game;
        // 15 dna pays the first level-up at 10, leaving 5, less than the 20 the next level costs,
        // so the cell can no longer level up.
        game.ChangePlayerResources("dna", 15);
        Click(TopMenu.SquadButton);
        Frames(60);
        Assert.Equal("GameMenuSquadLevelUpState", State(Menu));
        // Only active cells count, and Single fails unless exactly one of them shows hero_wolf.
        var cell = Object.FindObjectsOfType<GameMenuUnitLevelUpCell>().Single(c => c.gameObject.activeInHierarchy && c.Unit?.UnitData.id == "hero_wolf");
        var wolf = cell.Unit;
        var health = wolf.MaximumHealth;
        Assert.True(cell.CanLevelUp);
        Click(Field<NavigableButton>(cell, "levelUpButton"));   // → Game.PurchaseUnitLevelUp
        Frames(60);
        Assert.Equal(2, wolf.ActualLevel);
        Assert.Equal(health + 10, wolf.MaximumHealth);
        Assert.Equal(5, game.PlayerResources[game.GetResourceType("dna")]);
        Assert.False(cell.CanLevelUp);   // the next level costs 20

        // Clicking the cell itself, not its level-up button, opens the unit's details.
        Click(cell);
        Frames(60);
        Assert.Equal("GameMenuUnitDetailsState", State(Menu));
        var details = View.UnitDetailsPanel;
        Assert.Same(wolf, details.Unit);
        Play.Click(details.UnitNameInputField);   // the name field selected: editing; typed; another click deselects it: the unit's name
        StandIn.TypeText("Kira Nova");
        Frames(30);
        Assert.Equal("Kira Nova", details.UnitNameInputField.text);
        // Clicking the panel's own object deselects the name field, which commits the typed text;
        // two frames later the unit's full name carries it.
        Assert.True(Host.Commands.Click(StandIn.PathOf(details.gameObject)));
        Frames(2);
        Assert.Equal("Kira Nova", wolf.FullName);
        // The details panel's slot 0 is chosen, and the equipment check below reads the unit's
        // slot 0 to match.
        var weaponSlot = Field<System.Collections.Generic.List<EquipmentCell>>(details, "equipmentSlots")[0];
        Click(weaponSlot);
        Frames(30);
        // the inventory view shows the squad perk sp_armory's blade
        var item = Object.FindObjectsOfType<EquipmentCell>().First(c => c.gameObject.activeInHierarchy && c != weaponSlot && c.Equipment != null);
        var equipment = (Equipment)item.Equipment;
        Click(item);   // → Game.EquipUnitFromInventory into the selected slot
        Frames(30);
        // Equipping moves the item: it is in the unit's slot 0, gone from the inventory, and shown
        // by the slot cell.
        Assert.Same(equipment, wolf.Equipment.GetEquipmentInSlot(0));
        Assert.False(game.PlayerInventory.HasEquipment(equipment));
        Assert.Same(equipment, weaponSlot.Equipment);
    }
}
