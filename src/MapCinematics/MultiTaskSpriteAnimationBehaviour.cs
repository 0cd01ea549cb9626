/*
 * Settings for one sprite animation played at every targeted task at once, plus the list of
 * sprites spawned for it. The track behaviour fills and clears that list, and destroying the
 * playable removes any sprites still listed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    [Serializable]
    public class MultiTaskSpriteAnimationBehaviour : MapCinematicClipBehaviour
    {
        public SpriteAnimationAsset spriteAnimationAsset;
        public bool looping;
        public bool hold;

        public enum Shader
        {
            Default,
            Transparent,
            NoClipping
        }
        /// <summary>
        /// Chooses which MapController material the spawned sprites use.
        /// </summary>
        public Shader shader;

        [Header("Movement")]
        public Vector3 startOffset;
        public Vector3 endOffset;
        /// <summary>
        /// Eases between startOffset and endOffset, both of which are added to each task's
        /// position.
        /// </summary>
        public AnimationCurve easing = AnimationCurve.EaseInOut(0, 0, 1, 1);

        public struct SpriteForTask
        {
            public GenericSpriteActor sprite;
            public TaskMapActor task;
        }
        private List<SpriteForTask> _spritesForTasks;
        public List<SpriteForTask> spritesForTasks
        {
            get
            {
                // Created lazily, so callers can read Count or add entries without a null check.
                if (_spritesForTasks == null)
                {
                    _spritesForTasks = new List<SpriteForTask>();
                }
                return _spritesForTasks;
            }
        }

        public override void OnPlayableDestroy(Playable playable)
        {
            if (_spritesForTasks != null)
            {
                // Finish and reset both clear this list, so only sprites that outlived the clip
                // are removed here.
                foreach (SpriteForTask spriteForTask in _spritesForTasks)
                {
                    spriteForTask.sprite.EndForcedAnimation();
                    cinematicData.cinematicInstance.RemoveStandaloneSprite(spriteForTask.sprite);
                }
            }
        }
    }
}
