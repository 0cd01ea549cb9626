using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    /// <summary>
    /// A scriptable object containing a list of sprites to be played on loop for a variety
    /// of level-asset components that can be configured to play layered animations on levels.
    /// </summary>
    public class LevelAnimation : ScriptableObject
    {
        public List<Sprite> frames = new List<Sprite>();
        /// <summary>
        /// Frames per second; at 20 each frame shows for 0.05 seconds.
        /// </summary>
        public float fps = 20.0f;
    }
}
