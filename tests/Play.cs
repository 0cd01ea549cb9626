// Test helpers: the stand-in engine reset to a clean state, the shipped data, a new game built by the game's own code.
using System.IO;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Play
{
    public static GameData Data()
    {
        StandIn.Reset();
        StandIn.DataPath = Directory.CreateTempSubdirectory("srrw").FullName;
        System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", StandIn.DataPath); // the platform's Documents folder: where the game saves
        PlatformFileSystem.Initialize(); // as GameController.Awake does first
        return GameData.Initialize();
    }

    public static MapMetaData Maps() => Resources.Load<MapMetaData>("MapMetaData");

    public static SRRWGame NewGame(GameController.NewGameType type = GameController.NewGameType.Tutorial) =>
        GameController.PrepareNewGame(Data(), Maps(), type, "Test", "test.peltetix");
}
