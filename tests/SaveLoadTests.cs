/*
 * Saves a game to a title slot and loads it back, checking what survives the round trip and what
 * the load does with abandoned missions, lost runs, deleted slots and a slot cut short. SaveToSlot
 * and the private Load build games directly from the save text, without any scene. The scene tests
 * instead start a game from the Title scene with the slot's file name, leave it through the game
 * menu with ExitToTitle, and load it again with the title controller's LoadGameAsync coroutine.
 * Each of these waits on frames until the Game scene's map reaches OpenedMapState.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using Xunit;

public class SaveLoadTests
{
    /// <summary>
    /// The slot number only picks the file name; the path is returned so the caller can load or
    /// delete that file.
    /// </summary>
    static string SaveToSlot(SRRWGame game, int slot)
    {
        // GameController.Save: the game's save written in the background to the slot's file
        var path = GameController.GetSavePath(GameController.GetSlotFilename(slot), true);
        PlatformFileSystem.WriteTextAsync(path, game.Save());
        return path;
    }

    // GameController.PrepareSaveForLoading and LoadGameSync
    static SRRWGame Load(string path, bool abandonMission) =>
        new SRRWGame(Peltetix.SRRW.Data.GameData.Instance, Play.Maps(), JsonUtility.FromJson<SRRWGameSave>(PlatformFileSystem.ReadAllText(path)), abandonMission);

    [Fact]
    public void ADeletedSlotIsGone()
    {
        var path = SaveToSlot(Play.NewGame(), 0);
        PlatformFileSystem.Delete(path); // the title's delete of a slot
        Assert.False(PlatformFileSystem.Exists(path));
    }

    [Fact]
    public void LoadingWithTheMissionAbandonedRestartsInTheRebelBase()
    {
        // Passing true for abandonMission gives a game in the rebel base with no active mission,
        // but it still keeps its player squad.
        var loaded = Load(SaveToSlot(Play.NewGame(), 1), true);
        Assert.True(loaded.InRebelBase);
        Assert.Null(loaded.ActiveMission);
        Assert.NotNull(loaded.PlayerSquad);
    }

    [Fact]
    public void ALostRunsScoreCardKeepsItsTechAndScoreInTheLoadedSave()
    {
        var game = Play.NewGame();
        game.ChangePlayerResources("tech", 10);   // as a reward pays it
        // Failing the mission records the run's results, so MostRecentGameResults already holds
        // the 10 tech before any save.
        game.ActiveMission.TriggerMissionFail();   // the run lost: its results kept
        var lost = game.MostRecentGameResults;
        Assert.Equal(10, lost.TotalTech);

        var loaded = Load(SaveToSlot(game, 0), false);
        // Assert.Single also checks that the lost run is kept exactly once after the load.
        var card = Assert.Single(loaded.GameResults);   // the game menu's score cards
        Assert.Equal(10, card.TotalTech);
        Assert.Equal(lost.Score, card.Score);
        Assert.Equal(10, loaded.MostRecentGameResults.TotalTech);   // the mission complete screen's score card
    }

    // The game menu's exit: the menu opened from the map (UIMenu), then its exit confirm (AutoSave, TransitionToTitleScene).
    static GameController ExitToTitle(GameController playing)
    {
        StandIn.PressAction("UIMenu");
        Assert.NotNull(Play.FramesUntil("Game", c => c.MapController.CurrentStateName == "GameMenuOpenedMapState"));
        for (int i = 0; i < 60; i++) StandIn.Frame(); // the menu opens
        // The game's file name is the slot's, so this autosave writes the slot that the title
        // loads next.
        playing.AutoSave();
        playing.TransitionToTitleScene(true);
        // The first Title controller found is returned, because c => true accepts any controller.
        return Play.FramesUntil("Title", c => true);
    }

    [Fact]
    public void AGameAutoSavedInItsSlotContinuesFromTheTitle()
    {
        var slot = GameController.GetSlotFilename(0);
        // The slot's file name is passed as the new game's file name, which ties its saves to slot
        // 0.
        var playing = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentStateName == "OpenedMapState", slot);
        var saved = playing.Game;
        var title = ExitToTitle(playing);

        // TitleScreenLoadGameState
        title.StartCoroutine(title.LoadGameAsync(slot, title.GameData, Play.Maps()));
        var loaded = Play.FramesUntil("Game", c => c.Game != null && c.MapController.CurrentStateName == "OpenedMapState");
        Assert.NotNull(loaded);
        // The loaded game is built from the file, so it is a new object rather than the one still
        // in memory.
        Assert.NotSame(saved, loaded.Game);
        Assert.Equal(slot, loaded.Game.Filename);
        Assert.Equal(saved.ActiveMission.MissionData.id, loaded.Game.ActiveMission.MissionData.id);
        var units = new List<Unit>();
        var loadedUnits = new List<Unit>();
        saved.PlayerSquad.GetListOfUnits(ref units);
        loaded.Game.PlayerSquad.GetListOfUnits(ref loadedUnits);
        Assert.Equal(units.ConvertAll(u => u.FullName), loadedUnits.ConvertAll(u => u.FullName));
        Assert.Equal(saved.PlayerResources.ToString(), loaded.Game.PlayerResources.ToString());
    }

    [Fact]
    public void ACorruptedSlotContinuesFromTheRewindSave()
    {
        var slot = GameController.GetSlotFilename(0);
        var playing = Play.StartFromTitle(GameController.NewGameType.Tutorial, c => c.MapController.CurrentStateName == "OpenedMapState", slot);
        // Round 1 is odd, so this writes the odd rewind file that is read on the next line.
        playing.RewindSave(1); // as a combat round does
        var rewind = PlatformFileSystem.ReadAllText(GameController.GetSavePath(GameController.REWINDSAVE_ODD_FILENAME)); // once written
        var title = ExitToTitle(playing);
        // Only the first half of the rewind save's text is written to the slot, which leaves the
        // slot with incomplete JSON.
        System.IO.File.WriteAllText(GameController.GetSavePath(slot, true), rewind.Substring(0, rewind.Length / 2)); // the slot's save cut short

        title.StartCoroutine(title.LoadGameAsync(slot, title.GameData, Play.Maps()));
        var loaded = Play.FramesUntil("Game", c => c.Game != null && c.MapController.CurrentStateName == "OpenedMapState");
        Assert.NotNull(loaded);
        Assert.Equal(slot, loaded.Game.Filename);
    }
}
