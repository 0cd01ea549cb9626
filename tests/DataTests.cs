/*
 * Checks that Play.Data fills every GameData property except Instance, then compares a few loaded
 * rows with their expected ids, their order and their rewards.
 */
using System.Linq;
using Peltetix.SRRW.Data;
using Xunit;

public class DataTests
{
    [Fact]
    public void GameDataLoadsEveryTable()
    {
        var data = Play.Data();
        // Reflection reads every property, so any property that loading leaves null fails the
        // test; only Instance is skipped, by name.
        var empty = typeof(GameData).GetProperties().Where(p => p.Name != "Instance" && p.GetValue(data) == null).Select(p => p.Name);
        Assert.Empty(empty);
        var squad = data.PlayerSquadList.Single();   // playerSquad.json
        Assert.Equal(("playerSquadA", "hero_wolf", "hero_bear", "hero_fox", "hero_wolf"), (squad.id, squad.A1, squad.A2, squad.B1, squad.leaderID));
        Assert.Equal(new[] { "hero_wolf", "hero_bear", "hero_fox", "hero_recruit", "squad_leader", "enemy_grunt", "enemy_gunner", "boss_warlord", "jst1n" },
            data.UnitData.Keys);   // unit.json's rows, in order
        Assert.Equal(new[] { "rw_mission" }, data.MissionData["m_tutorial"].rewards);   // mission.json
    }
}
