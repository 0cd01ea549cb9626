// Map events through the Game scene (jobs 13, 14, 16, 17): a task's event opens its popup in the EventController, the
// player's choice goes through the popup's own input, and the rewards panels follow before the map is back; a merchant met
// through its event, by the squad on the map, sells from its panel.
using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Play;

public class EventScreenTests
{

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
        // The popup takes some frames to open.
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
        Assert.Null(game.PlayerSquad.CurrentMap.FindTask("task_cache"));   // done
        // Taking the cache adds 15 credits.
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
        // Only the first piece of equipment offered is taken.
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
        // The map controller needs frames to place the task before FindTask can find it.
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
        // The hover previews the +50 heal before any click.
        Assert.Contains("unitTemplate(Clone)/visibilityControlPanel/unitStats/healthDelta: +50\n", Screen());
        foreach (var handler in cells[1].GetComponents<IPointerClickHandler>()) handler.OnPointerClick(pointer);   // and its click
        Frames(30);
        Assert.Equal(1 + 50, units[1].CurrentHealth);
        // Only the picked unit is healed.
        Assert.Equal(units[0].MaximumHealth, units[0].CurrentHealth);
        Assert.False(game.EventDirector.HasActiveEvent);
        Frames(40);
        Assert.Contains("remainingHealthText: 51/100\n", Screen());   // the bar animates to the healed value
        Frames(120);
        Assert.True(events.IsIdle);
        Assert.DoesNotContain("EventController/", Screen());
    }

    [Fact]
    public void TheMerchantsPanelSellsTheActiveItemOnConfirm()
    {
        var controller = OpenTutorialMap();
        var game = controller.Game;
        var map = game.PlayerSquad.CurrentMap;
        map.Areas["a1"].AddPendingAreaTask(game.GetMapTaskData("task_merchant"), null);   // at a free point of the squad's area
        Frames(10);
        var mapController = controller.MapController;
        // The path is built from the composition's name, the area a1 and the task's ReferenceID.
        ClickOnMap("GameController/MapController/mapAssetContainer/" + mapController.CurrentMapComposition.name + "/a1/" + map.FindTask("task_merchant").ReferenceID);
        Assert.True(Until(() => game.EventDirector.HasActiveEvent));   // the squad reached the task: its event
        Frames(60);
        Click(Field<DefaultEventPopupOption>(controller.EventController.CurrentEventPopup, "optionTemplate"));   // meet the merchant
        Frames(120);
        var merchant = game.ActiveMerchants.Single();
        Assert.Same(merchant, Object.FindObjectOfType<MerchantActor>().Merchant);
        Assert.Contains("merchantInfoPanel/merchantLabelText: Trader Vex\n", Screen());   // it stands by the squad (its actor met)
        StandIn.PressAction("UIConfirm");   // opens its screen
        Frames(60);
        var panel = Field<EquipmentRewardPanelController>(mapController, "merchantMultiChoicePanel");
        Assert.True(panel.gameObject.activeInHierarchy);
        Assert.Contains("merchantMultiChoicePanel/buttonGroup/template container/template(Clone)/equipmentNameText: ", Screen());   // its wares' cells
        // Slot 0 holds the blade, which the panel opens on as its active item.
        var blade = merchant.Inventory.GetEquipmentInSlot(0);
        Assert.Equal("eq_blade", blade.EquipmentData.id);
        Assert.Same(blade, panel.ActiveEquipment);
        var credits = game.PlayerResources[game.GetResourceType("credits")];
        StandIn.PressAction("UIConfirm");   // buys the active item through the map's input listener
        Frames(120);
        Assert.True(game.PlayerInventory.HasEquipment(blade));
        Assert.False(merchant.Inventory.HasEquipment(blade));
        // The blade costs 20 credits.
        Assert.Equal(credits - 20, game.PlayerResources[game.GetResourceType("credits")]);
        StandIn.PressAction("UIBack");   // leaves the merchant for the map
        Frames(60);
        Assert.Equal("OpenedMapState", State(mapController));
        Assert.DoesNotContain("merchantMultiChoicePanel/", Screen());
    }
}
