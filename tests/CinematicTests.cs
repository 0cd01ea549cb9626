// Map cinematics (job 24): an event option's cinematic, played by the Game scene's map as the program does: the
// MapController's CinematicMapState loads MapCinematics/<name>.playable and the director drives its tracks.
using System;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;
using Xunit;
using static Play;

public class CinematicTests
{
    // The tutorial's new game, started from the title screen's GameController: on to the Game scene, at the mission's map once loaded.
    static MapController Map(out SRRWGame game)
    {
        var started = game = Play.NewGame();
        // Waits for this game, not an earlier one, and for its map to be loaded.
        var controller = Start(game, c => c.Game == started && MapReady(c));
        Assert.NotNull(controller);
        return controller.MapController;
    }

    [Fact]
    public void EventCinematicFlashesShowsItsTextAndEnds()
    {
        var map = Map(out var game);
        var cinematics = UnityEngine.Object.FindObjectOfType<MapCinematicsController>();
        var flash = Field<SpriteRenderer>(cinematics, "screenFlash");
        string played = null;
        bool finished = false;
        // Subscribed before the event is triggered, which starts the cinematic.
        game.EventDirector.OnCinematicTriggered += c => played = c.EventOption.EventOptionData.triggerCinematic;
        game.EventDirector.OnCinematicFinished += () => finished = true;

        game.EventDirector.TriggerEvent(game.GenerateEvent("ev_signal", EventStage.EventPriority.MissionTrigger)); // a passthrough: its option plays mc_signal
        Assert.True(Until(() => cinematics.IsPlaying));
        Assert.Equal("mc_signal", played);
        Assert.True(flash.enabled); // the flash track: white, 0-0.5 s
        Assert.Equal(Color.white, flash.color);
        // The flash must be gone within 60 frames of starting.
        Assert.True(Until(() => !flash.enabled, 60));
        Assert.Equal("The Imperium is watching", Field<TMPro.TextMeshProUGUI>(map.MapScreenTextPanel, "primaryText").text); // the text track, 0.25-1.75 s
        Assert.NotEqual(AnimatingPanel.PanelState.Invisible, map.MapScreenTextPanel.State);

        Assert.True(Until(() => finished, 120));
        Assert.False(cinematics.IsPlaying);
        Assert.False(game.EventDirector.HasActiveCinematic);
        Assert.True(Until(() => map.MapScreenTextPanel.State == AnimatingPanel.PanelState.Invisible, 60)); // faded out
    }

    [Fact]
    public void EndTriggerHandsTheMapBackWhileTheTimelinePlaysOn()
    {
        var map = Map(out var game);
        var cinematics = UnityEngine.Object.FindObjectOfType<MapCinematicsController>();
        bool finished = false;
        game.EventDirector.OnCinematicFinished += () => finished = true;

        game.EventDirector.TriggerEvent(game.GenerateEvent("ev_brief", EventStage.EventPriority.MissionTrigger)); // mc_brief: text 0.25-1.75 s, end trigger at 0.5 s
        Assert.True(Until(() => cinematics.IsPlaying));
        // The end trigger at 0.5 s hands the map back well before the text track ends at 1.75 s.
        Assert.True(Until(() => finished, 45));
        Assert.False(game.EventDirector.HasActiveCinematic);
        // Finished for the event director, yet the timeline and its text keep playing.
        Assert.True(cinematics.IsCinematicActive); // the text is still up
        Assert.NotEqual(AnimatingPanel.PanelState.Invisible, map.MapScreenTextPanel.State);
        Assert.True(Until(() => !cinematics.IsCinematicActive, 90));
    }
}
