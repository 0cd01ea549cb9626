// The game menu's unit jobs: squad level-up (job 28) and unit equipment (job 27), through the calls the menu makes.
using Peltetix.SRRW.Engine;
using Xunit;

public class UnitTests
{
    static int Resource(SRRWGame game, string id) => game.PlayerResources[game.GetResourceType(id)];

    [Fact]
    public void LevellingUpSpendsTheLevelCostAndRaisesTheUnit()
    {
        var game = Play.NewGame(Peltetix.SRRW.UI.GameController.NewGameType.NonTutorial);
        var wolf = game.PlayerSquad.GetUnitByID("hero_wolf");
        var health = wolf.MaximumHealth;
        game.ChangePlayerResources("dna", 15 - Resource(game, "dna"));

        Assert.True(game.PurchaseUnitLevelUp(wolf));
        Assert.Equal(2, wolf.ActualLevel);
        Assert.Equal(health + 10, wolf.MaximumHealth);
        Assert.Equal(5, Resource(game, "dna"));
        Assert.False(game.PurchaseUnitLevelUp(wolf)); // the next level costs 20
        Assert.Equal(2, wolf.ActualLevel);
    }

    [Fact]
    public void EquipmentMovesBetweenInventoryAndUnitAndSellsForItsResaleValue()
    {
        var game = Play.NewGame(Peltetix.SRRW.UI.GameController.NewGameType.NonTutorial);
        var wolf = game.PlayerSquad.GetUnitByID("hero_wolf");
        var blade = new Equipment(game, game.GetEquipmentData("eq_blade"));
        game.RewardMultipleChoiceEquipment(blade);
        Assert.True(game.PlayerInventory.HasEquipment(blade));

        Assert.True(game.EquipUnitFromInventory(wolf, blade, 0));
        Assert.True(wolf.Equipment.HasEquipment(blade));
        Assert.False(game.PlayerInventory.HasEquipment(blade));

        Assert.True(game.UnequipFromUnitToInventory(wolf, blade, game.PlayerInventory.GetFirstEmptySlotIndex()));
        var credits = Resource(game, "credits");
        Assert.True(game.SellEquipment(blade));
        Assert.Equal(credits + blade.ResaleValue[game.GetResourceType("credits")], Resource(game, "credits"));
        Assert.False(game.PlayerInventory.HasEquipment(blade));
    }
}
