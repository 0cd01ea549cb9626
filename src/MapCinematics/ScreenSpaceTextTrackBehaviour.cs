/*
 * When a clip starts, sets the map's screen text panel to the clip's two text lines and shows it
 * over fadeInTime. When the clip finishes or is reset, hides the panel over fadeOutTime. Updates
 * do nothing.
 */
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    public class ScreenSpaceTextTrackBehaviour : MapCinematicTrackBehaviour<ScreenSpaceTextBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<ScreenSpaceTextBehaviour> clip, ScreenSpaceTextBehaviour behaviour)
        {
            MapScreenTextPanel panel = cinematicData.cinematicsController.MapController.MapScreenTextPanel;
            SRRWGame game = cinematicData.cinematicsController.MapController.CurrentGame;
            // Both lines are resolved only at start, so later changes to the game state are not
            // reflected during the clip.
            panel.SetText(GetText(behaviour.primaryText, game), GetText(behaviour.secondaryText, game));
            panel.SetVisible(true, behaviour.fadeInTime);
        }

        protected override void OnClipUpdate(ScriptPlayable<ScreenSpaceTextBehaviour> clip, ScreenSpaceTextBehaviour behaviour)
        {
        }

        protected override void OnClipFinished(ScriptPlayable<ScreenSpaceTextBehaviour> clip, ScreenSpaceTextBehaviour behaviour)
        {
            HidePanel(behaviour.fadeOutTime);
        }

        protected override void OnClipReset(ScriptPlayable<ScreenSpaceTextBehaviour> clip, ScreenSpaceTextBehaviour behaviour)
        {
            HidePanel(behaviour.fadeOutTime);
        }

        private void HidePanel(float time)
        {
            cinematicData.cinematicsController.MapController.MapScreenTextPanel.SetVisible(false, time);
        }

        private string GetText(ScreenSpaceTextData textData, SRRWGame game)
        {
            // A missing text entry or game gives an empty line.
            if (textData == null || game == null)
            {
                return string.Empty;
            }

            switch (textData.textSource)
            {
                case ScreenSpaceTextData.TextSource.Custom:
                    return game.GetUIString(textData.customUIString);
                case ScreenSpaceTextData.TextSource.MapName:
                    // A missing link anywhere in the squad-to-map chain passes null to
                    // GetMapString.
                    return game.GetMapString(game.PlayerSquad?.CurrentMap?.MapData?.name);
                case ScreenSpaceTextData.TextSource.PlanetName:
                    // Unlike the other sources, this returns the name directly, so it is null if
                    // no planet is selected.
                    return game.CurrentPlanetSet?.SelectedPlanet?.Name;
            }

            return string.Empty;
        }
    }
}
