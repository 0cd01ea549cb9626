// Map events through the Game scene (jobs 13, 14, 16): a task's event opens its popup in the EventController, the
// player's choice goes through the popup's own input, and the rewards panels follow before the map is back.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class EventScreenTests
{
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    static string State(EventController events) => Field<object>(events, "state")?.GetType().Name;
    static void Frames(int n) => Host.Program.Frames(n);
    static void Click(Component c) => Assert.True(Host.Commands.Click(StandIn.PathOf(c.gameObject)), "not clickable: " + c.name);
    static string Screen()
    {
        var w = new StringWriter();
        Host.Commands.Screen(w);
        return w.ToString();
    }

    static GameController OpenTutorialMap() =>
        Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentMapComposition != null && !c.Game.Waiting && c.EventController.IsIdle);

    [Fact]
    public void ATasksEventOpensItsPopupAndTheChosenOptionsRewardsAreShownBeforeTheMapIsBack()
    {
        var controller = OpenTutorialMap();
        var game = controller.Game;
        var events = controller.EventController;
        var credits = game.PlayerResources[game.GetResourceType("credits")];
        game.PerformTask(game.PlayerSquad.CurrentMap.FindTask("task_cache"));
        Frames(60);
        Assert.Equal("EventPopupState", State(events));
        var popup = Assert.IsType<DefaultEventPopup>(events.CurrentEventPopup);
        var screen = Screen();
        Assert.Contains("defaultEventPopup/titleText: Supply Cache\n", screen);
        Assert.Contains("defaultEventPopup/eventText: A crate of imperial supplies.\n", screen);
        Assert.Contains("optionTemplate/visibilityControlPanel/optionText: Take it\n", screen);

        var option = game.EventDirector.ActiveEvent.EventOptions[0];
        Click(Field<DefaultEventPopupOption>(popup, "optionTemplate"));   // the player clicks the option
        Frames(60);
        Assert.False(game.EventDirector.HasActiveEvent);
        Assert.Equal(credits + 15, game.PlayerResources[game.GetResourceType("credits")]);
        Assert.Contains("resourcesRewardCellTemplate/cellTemplate(Clone)/nameText: Credits\n", Screen());
        Assert.Contains("cellTemplate(Clone)/valueText: 15\n", Screen());

        var rewards = Field<RewardsPanelController>(events, "rewardsPanelController");
        Click(Field<NavigableButton>(rewards, "closeButton"));
        Frames(60);
        Assert.Contains("equipmentRewardCellTemplate/equipmentNameText: Padded Vest\n", Screen());
        StandIn.PressAction("UIConfirm");   // closes the panel through the event input listener
        Frames(120);
        Assert.Equal("EquipmentRewardPanelEventState", State(events));
        var choice = option.MultipleChoiceEquipment.First();
        StandIn.PressAction("UIConfirm");   // takes the first of the equipment offered into the inventory
        Frames(120);
        Assert.True(game.PlayerInventory.HasEquipment(choice));
        Assert.False(game.PlayerInventory.HasEquipment(option.MultipleChoiceEquipment.Last()));
        Assert.True(events.IsIdle);
        Assert.True(controller.MapController.IsOpen);
        Assert.DoesNotContain("EventController/", Screen());
    }

    [Fact]
    public void AHealingEventsPopupShowsTheSquadAndHealsTheUnitThePlayerPicks()
    {
        var controller = OpenTutorialMap();
        var game = controller.Game;
        var events = controller.EventController;
        var units = new List<Unit>();
        game.PlayerSquad.GetListOfUnits(ref units);
        units[1].CurrentHealth = 1;
        var map = game.PlayerSquad.CurrentMap;
        map.AddPendingTask("task_medbay", game.PlayerSquad);   // placed at a free task point by the map controller
        Frames(10);
        game.PerformTask(map.FindTask("task_medbay"));
        Frames(60);
        var popup = Assert.IsType<HealingSelectionEventPopup>(events.CurrentEventPopup);
        Assert.Equal("EventPopupState", State(events));
        var screen = Screen();
        Assert.Contains("healingSelectionEventPopup/eventNameText: Medbay\n", screen);
        Assert.Contains("unitTemplate(Clone)/visibilityControlPanel/unitStats/healthBar/remainingHealthText: 1/100\n", screen);
        var cells = popup.GetComponentsInChildren<HealingSelectionEventUnit>();
        Assert.Equal(units, cells.Select(c => c.Unit));

        var pointer = new PointerEventData(EventSystem.current);
        foreach (var handler in cells[1].GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(pointer);   // the mouse over the second unit's cell
        Frames(10);
        Assert.Contains("unitTemplate(Clone)/visibilityControlPanel/unitStats/healthDelta: +50\n", Screen());
        foreach (var handler in cells[1].GetComponents<IPointerClickHandler>()) handler.OnPointerClick(pointer);   // and its click
        Frames(30);
        Assert.Equal(1 + 50, units[1].CurrentHealth);
        Assert.Equal(units[0].MaximumHealth, units[0].CurrentHealth);
        Assert.False(game.EventDirector.HasActiveEvent);
        Frames(40);
        Assert.Contains("remainingHealthText: 51/100\n", Screen());   // the bar animates to the healed value
        Frames(120);
        Assert.True(events.IsIdle);
        Assert.DoesNotContain("EventController/", Screen());
    }
}
