/*
 * Editor asset listing the sprite animations and doodads a map icon uses for three states:
 * activated, deactivated and destroyed. Each state has an idle look, and every ordered pair of
 * states has its own transition. Each state also has an entry animation and an exit animation. One
 * extra animation covers an icon change while activated.
 */
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [CreateAssetMenu(fileName = "MapIcon", menuName = "SR/WoMBAT/Map Icon Asset")]
    public class MapIconAsset : ScriptableObject
    {
        [Header("Idle Animations")]
        public SpriteAnimationAsset idleActivatedAnimation;
        public Graphics.MapDoodad idleActivatedDoodad;
        public SpriteAnimationAsset idleDeactivatedAnimation;
        public Graphics.MapDoodad idleDeactivatedDoodad;
        public SpriteAnimationAsset idleDestroyedAnimation;
        public Graphics.MapDoodad idleDestroyedDoodad;

        /// <summary>
        /// Six fields cover each ordered pair of the three states, so a change in either direction
        /// has its own animation.
        /// </summary>
        [Header("Transition Animations")]
        public SpriteAnimationAsset transitionActivatedToDeactivated;
        public SpriteAnimationAsset transitionActivatedToDestroyed;
        public SpriteAnimationAsset transitionDeactivatedToActivated;
        public SpriteAnimationAsset transitionDeactivatedToDestroyed;
        public SpriteAnimationAsset transitionDestroyedToActivated;
        public SpriteAnimationAsset transitionDestroyedToDeactivated;

        [Header("Entry Animations")]
        public SpriteAnimationAsset entryToActivated;
        public SpriteAnimationAsset entryToDeactivated;
        public SpriteAnimationAsset entryToDestroyed;

        [Header("Exit Animations")]
        public SpriteAnimationAsset exitFromActivated;
        public SpriteAnimationAsset exitFromDeactivated;
        public SpriteAnimationAsset exitFromDestroyed;

        [Header("Icon Change Animations")]
        public SpriteAnimationAsset iconTransitionAsActivated;

        public bool isUI;
    }
}
