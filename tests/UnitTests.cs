// The game menu's unit equipment (job 27) through the calls the menu makes: unequipped and sold (level-up: GameMenuTests).
using Peltetix.SRRW.Engine;
using Xunit;

/// <summary>
/// Drives equipment through the same SRRWGame calls the game menu makes, with no scene involved.
/// </summary>
public class UnitTests
{
    /// <summary>
    /// Looks up the resource type by its ID, then reads the player's amount of that type.
    /// </summary>
    static int Resource(SRRWGame game, string id) => game.PlayerResources[game.GetResourceType(id)];

    [Fact]
    public void EquipmentUnequippedToTheInventorySellsForItsResaleValue()
    {
        var game = Play.NewGame(Peltetix.SRRW.UI.GameController.NewGameType.NonTutorial);
        var wolf = game.PlayerSquad.GetUnitByID("hero_wolf");
        var blade = new Equipment(game, game.GetEquipmentData("eq_blade"));
        game.RewardMultipleChoiceEquipment(blade);
        Assert.True(game.PlayerInventory.HasEquipment(blade));

        // Slot 0 of the unit is used for equipping; the call returns false on failure, which the
        // assertion catches.
        Assert.True(game.EquipUnitFromInventory(wolf, blade, 0));   // (equipping through the menu: GameMenuTests)
        Assert.True(game.UnequipFromUnitToInventory(wolf, blade, game.PlayerInventory.GetFirstEmptySlotIndex()));
        // Credits are read after unequipping but before the sale, so the difference checked below
        // comes only from SellEquipment.
        var credits = Resource(game, "credits");
        Assert.True(game.SellEquipment(blade));
        // The expected amount is the earlier credits plus the blade's ResaleValue for the credits
        // resource type.
        Assert.Equal(credits + blade.ResaleValue[game.GetResourceType("credits")], Resource(game, "credits"));
        Assert.False(game.PlayerInventory.HasEquipment(blade));
    }
}
