// The developer scenes (jobs 30 and 34), started through the host's scene table as their scene files hold them.
using System;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Play;

public class DevSceneTests
{
    /// <summary>
    /// Data is loaded and StandIn.SceneBuilder set before LoadScene, so the scene is built from the
    /// host's table; one frame is then run before any test looks up the scene's controllers.
    /// </summary>
    static void Load(string scene)
    {
        Play.Data();
        StandIn.SceneBuilder = Host.Scenes.Build;
        SceneManager.LoadScene(scene);
        StandIn.Frame();
    }

    [Fact]
    public void TheTitlesLevelTesterLoadsACombatLevelThenAMapAndReturnsToTheTitle()
    {
        Load("Title");
        var title = GameController.FindInScene().TitleController;
        title.ShowDebugButtons(true);   // as the cheat code does
        // Field reads the title controller's levelTesterButton member by name, and Select(true)
        // presses it.
        Field<NavigableButton>(title, "levelTesterButton").Select(true);
        // Waiting on the scene name alone could return before the new scene's GameController has
        // its LevelTesterController, so both are polled.
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "LevelTester" && GameController.FindInScene()?.LevelTesterController != null));
        var tester = GameController.FindInScene().LevelTesterController;
        // its level lists: cycling to a list and confirming loads the list's first level
        void Choose(string cycle) { StandIn.PressAction(cycle); Until(() => false, 30); StandIn.PressAction("UIConfirm"); StandIn.Frame(); }
        // Cycling back from the starting list lands on the combat list, whose first level is
        // lvl_base.
        Choose("UICyclePrevious");
        Assert.Equal(("lvl_base", LevelTester.LevelType.Combat), (tester.CurrentLevelID, tester.CurrentLevelType));
        var levels = Field<GameObject>(tester, "levelContainer");
        Assert.True(Until(() => levels.GetComponentInChildren<LevelComposition>() != null));
        // Cycling forward moves to the map list: the map container turns active with canteen_v1 in
        // it, and the level container is hidden.
        Choose("UICycleNext");
        var maps = Field<GameObject>(tester, "mapContainer");
        Assert.True(Until(() => maps.activeSelf && maps.GetComponentInChildren<MapComposition>()?.name == "canteen_v1"));
        Assert.False(levels.activeSelf);
        Assert.Equal("canteen_v1", Field<TMPro.TextMeshProUGUI>(tester, "currentLevelName").text);
        // Array.Find picks the forest_v1 button by name from the map selector's children.
        Play.Click(Array.Find(Field<LevelTesterLevelSelector>(tester, "mapSelector").GetComponentsInChildren<NavigableButton>(), b => b.name == "forest_v1"));   // a mouse click on a listed map
        Assert.True(Until(() => maps.GetComponentInChildren<MapComposition>()?.name == "forest_v1"));
        tester.ReturnToTitle();
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "Title" && GameController.FindInScene()?.TitleController != null));
    }

    [Fact]
    public void TheDebugTestSceneStartsATestingGameInTheGameScene()
    {
        Load("DebugMelsatixTestScene");
        // FramesUntil runs frames until the Game scene's controller has both a game and an open
        // map composition, or returns null, which the next assertion catches.
        var controller = Play.FramesUntil("Game", c => c.Game != null && c.MapController.CurrentMapComposition != null);
        Assert.NotNull(controller);
        Assert.Equal("Testing", controller.Game.Name);
    }

    [Fact]
    public void TheMapEditorLoadsAMapWithItsWalkerInAnAreaThatAGamepadWalks()
    {
        Load("MapEditorController");
        var editor = Peltetix.SRRW.Editor.MapEditorController.Instance;
        editor.LoadMap(Resources.Load<Peltetix.SRRW.Data.MapAsset>("Maps/forest_v1"));
        var walker = Field<Peltetix.SRRW.Editor.MapEditorUnitActor>(editor, "unitActor");
        Assert.True(Until(() => walker.gameObject.activeSelf));
        var composition = Field<GameObject>(editor, "mapAssetContainer").GetComponentInChildren<MapComposition>();
        Assert.Equal("forest_v1", composition.name);
        // The walker may stand at any area's spawn point, or, for an area without one, at its
        // average point scaled by 100.
        Assert.Contains(composition.areas, a => a.spawnPoint != null ? a.GetSpawnPosition() == walker.Position : a.GetAveragePoint() * 100f == walker.Position);
        var start = walker.Position;   // on a gamepad, directional input walks it
        // The gamepad is connected before the action is held, and 30 frames later the walker's x
        // must have grown.
        StandIn.ConnectGamepad();
        StandIn.HoldAction("UIHorizontal");
        Play.Frames(30);
        Assert.True(walker.Position.x > start.x);
    }

    [Fact]
    public void TheCombatAnimationEditorShowsTheWorldsUnitsAndSwitchesToTheInterstitialStage()
    {
        Load("CombatAnimationEditorController");
        // A second frame after Load is run before the editor and world controllers are read.
        StandIn.Frame();
        var editor = Peltetix.SRRW.Editor.CombatAnimationEditorController.Instance;
        var world = GameController.FindInScene().WorldController;
        Assert.Same(world, editor.WorldController);
        Assert.True(Field<Transform>(world, "unitsRoot").gameObject.activeSelf);
        // The InterstitialMode setter drives the world's private interstitialOngoing flag, checked
        // in both directions.
        editor.InterstitialMode = true;
        Assert.True(Field<bool>(world, "interstitialOngoing"));
        editor.InterstitialMode = false;
        Assert.False(Field<bool>(world, "interstitialOngoing"));
    }

    [Fact]
    public void TheLevelEditorPlacesTheSquadLeaderCampingAtTheCamp()
    {
        Load("LevelEditor2DXController");
        var camp = Field<GameObject>(Peltetix.SRRW.Editor.LevelEditor2DXController.Instance, "squadLeaderCampingPosition");
        var leader = camp.GetComponentInChildren<UnitActor>();
        Assert.Equal("J5T1N", leader.name);
        Assert.Equal(UnitActor.UnitActorState.Camping, leader.State);
        // the editor window opens a combat level and sets a unit at a position, through the host's commands
        var output = new System.IO.StringWriter();
        // Each input line is one host command; the whole output, trimmed, must be the
        // HasLoadedLevel answer, so Open and SetUnit write nothing.
        Host.Program.Run(new System.IO.StringReader("call LevelEditor2DXController.Open Levels/lvl_forest\ncall LevelEditor2DXController.SetUnit B1 Units/grunt\ncall LevelEditor2DXController.HasLoadedLevel\n"), output);
        Assert.Equal("HasLoadedLevel: True", output.ToString().Trim());
        // normalPositions is indexed by the Position enum's int value, so B1's slot must hold the
        // grunt actor.
        Assert.Equal("grunt", Field<GameObject[]>(Peltetix.SRRW.Editor.LevelEditor2DXController.Instance, "normalPositions")[(int)Peltetix.SRRW.Engine.Combat.Position.B1].GetComponentInChildren<UnitActor>().name);
    }
}
