/*
 * Settings for a primary and a secondary line shown on the map's screen text panel, each drawn
 * from a chosen text source, with fade-in and fade-out times.
 */
using System;
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    [Serializable]
    public class ScreenSpaceTextData
    {
        public enum TextSource
        {
            PlanetName,
            MapName,
            Custom
        }

        public TextSource textSource;
        /// <summary>
        /// Key passed to the game's UI string lookup when textSource is Custom.
        /// </summary>
        public string customUIString;
    }


    [Serializable]
    public class ScreenSpaceTextBehaviour : MapCinematicClipBehaviour
    {
        public ScreenSpaceTextData primaryText;
        public ScreenSpaceTextData secondaryText;

        public float fadeInTime = 1;
        public float fadeOutTime = 1;
    }
}
