using System.Collections;
using System.Linq;
using Peltetix.SRRW.Data;
using Xunit;

public class DataTests
{
    [Fact]
    public void GameDataLoadsEveryTable()
    {
        var data = Play.Data();
        var empty = typeof(GameData).GetProperties().Where(p => p.Name != "Instance" && p.GetValue(data) == null).Select(p => p.Name);
        Assert.Empty(empty);
        Assert.Contains("playerSquadA", data.PlayerSquadList.Select(s => s.id));
        Assert.NotEmpty((ICollection)data.UnitData);
    }
}
