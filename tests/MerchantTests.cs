/*
 * Checks trading with the outpost planet's merchant through the engine's purchase and sell calls.
 * MeetMerchant opens the map, performs the merchant task and picks its first option, which must
 * leave exactly one active merchant. Each test then compares credits and both inventories before
 * and after a trade.
 */
using System.Linq;
using Peltetix.SRRW.Engine;
using Xunit;

public class MerchantTests
{
    static int Credits(SRRWGame game) => game.PlayerResources[game.GetResourceType("credits")];

    static Merchant MeetMerchant(SRRWGame game)
    {
        var map = Play.OpenMap(game);
        game.PerformTask(map.FindTask("task_merchant"));
        game.EventDirector.ActiveEvent.EventOptions[0].Select();
        return game.ActiveMerchants.Single();
    }

    // (buying: EventScreenTests, through the merchant's panel)
    [Fact]
    public void SellingBackToTheMerchantGivesTheResaleValue()
    {
        var game = Play.NewMission("pl_outpost");
        var merchant = MeetMerchant(game);
        var equipment = merchant.Inventory.GetEquipment(game.GetEquipmentData("eq_blade"));
        Assert.True(game.PurchaseEquipmentFromMerchant(merchant, equipment, game.PlayerInventory.GetFirstEmptySlotIndex()));
        // Credits are read after the purchase, so the +10 below measures the sale alone.
        var credits = Credits(game);

        Assert.True(game.SellEquipmentToMerchant(merchant, equipment, merchant.Inventory.GetFirstEmptySlotIndex()));
        Assert.Equal(credits + 10, Credits(game));
        Assert.True(merchant.Inventory.HasEquipment(equipment));
        Assert.False(game.PlayerInventory.HasEquipment(equipment));
    }

    [Fact]
    public void TheMerchantDoesNotSellWhatThePlayerCannotAfford()
    {
        var game = Play.NewMission("pl_outpost");
        var merchant = MeetMerchant(game);
        var rifle = merchant.Inventory.GetEquipment(game.GetEquipmentData("eq_rifle"));
        // This sets credits to exactly 39 whatever the start: the change is 39 minus the current
        // balance, which is -61 from 100.
        game.ChangePlayerResources("credits", 39 - Credits(game));

        Assert.False(game.PurchaseEquipmentFromMerchant(merchant, rifle, game.PlayerInventory.GetFirstEmptySlotIndex()));
        Assert.Equal(39, Credits(game));
        Assert.True(merchant.Inventory.HasEquipment(rifle));
        Assert.False(game.PlayerInventory.HasEquipment(rifle));
    }
}
