/*
 * When a clip starts, spawns one standalone sprite for each task in the cinematic's
 * targetAllTasks. On each active frame, picks an animation frame and moves every sprite between
 * its task's start and end offsets. Finishing or resetting the clip ends each forced animation,
 * removes the sprites and empties the list, so the next start spawns a fresh set.
 */
using System;
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    public class MultiTaskSpriteAnimationTrackBehaviour : MapCinematicTrackBehaviour<MultiTaskSpriteAnimationBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<MultiTaskSpriteAnimationBehaviour> clip, MultiTaskSpriteAnimationBehaviour behaviour)
        {
            // The empty-list check keeps a repeated start from doubling the sprites. With no
            // targetAllTasks nothing is spawned, and updates loop over an empty list.
            if (behaviour.spritesForTasks.Count == 0 && cinematicData.targetAllTasks != null)
            {
                foreach (TaskMapActor task in cinematicData.targetAllTasks)
                {
                    GenericSpriteActor spriteInstance = cinematicData.cinematicInstance.SpawnStandaloneSprite();

                    Material shterialMat = null;
                    switch (behaviour.shader)
                    {
                        case MultiTaskSpriteAnimationBehaviour.Shader.Default:
                            shterialMat = cinematicData.cinematicsController.MapController.DefaultMaterial;
                            break;
                        case MultiTaskSpriteAnimationBehaviour.Shader.Transparent:
                            shterialMat = cinematicData.cinematicsController.MapController.TransparentMaterial;
                            break;
                        case MultiTaskSpriteAnimationBehaviour.Shader.NoClipping:
                            shterialMat = cinematicData.cinematicsController.MapController.NoClippingMaterial;
                            break;
                    }
                    spriteInstance.SetMaterial(shterialMat);
                    spriteInstance.BeginForcedAnimation(behaviour.spriteAnimationAsset);
                    spriteInstance.Position = task.Position + behaviour.startOffset;

                    behaviour.spritesForTasks.Add(new MultiTaskSpriteAnimationBehaviour.SpriteForTask()
                    {
                        task = task,
                        sprite = spriteInstance
                    });
                }
            }
        }

        protected override void OnClipUpdate(ScriptPlayable<MultiTaskSpriteAnimationBehaviour> clip, MultiTaskSpriteAnimationBehaviour behaviour)
        {
            double duration = clip.GetDuration();
            int totalFrames = behaviour.spriteAnimationAsset.frames.Count;
            // Example: 12 frames at 6 fps give a 2 s animation.
            float totalAnimationDurarion = totalFrames / behaviour.spriteAnimationAsset.fps;
            double timeWithinAnimation = clip.GetTime();

            int frame = 0;
            if (behaviour.looping)
            {
                // Looping wraps by frame count, e.g. 2.5 s into the 2 s example gives 15 % 12 =
                // frame 3.
                frame = (int)Math.Floor((timeWithinAnimation / totalAnimationDurarion * totalFrames) % totalFrames);
            }
            else if (behaviour.hold)
            {
                // Hold stops on the last frame, e.g. 2.5 s into the example gives min(15, 11) =
                // frame 11.
                frame = (int)Math.Min((timeWithinAnimation / totalAnimationDurarion * totalFrames), totalFrames - 1);
            }
            else
            {
                // Otherwise the frames are stretched over the whole clip, e.g. 1 s into a 4 s clip
                // gives 1 / 4 × 12 = frame 3.
                frame = (int)Math.Floor((timeWithinAnimation / duration) * totalFrames);
            }

            foreach (var spriteForTask in behaviour.spritesForTasks)
            {
                spriteForTask.sprite.UpdateForcedAnimation(frame);

                float easedValue = behaviour.easing.Evaluate((float)(clip.GetTime() / clip.GetDuration()));
                // The path is rebuilt from the task's current position each frame, so sprites
                // follow tasks that move.
                Vector3 baseTaskPosition = (spriteForTask.task.Position + behaviour.startOffset);
                Vector3 endOfViewPosition = (spriteForTask.task.Position + behaviour.endOffset);
                Vector3 finalTaskPosition = Vector3.Lerp(baseTaskPosition, endOfViewPosition, easedValue);

                spriteForTask.sprite.Position = finalTaskPosition;
            }
        }

        protected override void OnClipFinished(ScriptPlayable<MultiTaskSpriteAnimationBehaviour> clip, MultiTaskSpriteAnimationBehaviour behaviour)
        {
            foreach (var spriteForTask in behaviour.spritesForTasks)
            {
                spriteForTask.sprite.EndForcedAnimation();
                cinematicData.cinematicInstance.RemoveStandaloneSprite(spriteForTask.sprite);
            }
            behaviour.spritesForTasks.Clear();
        }

        /// <summary>
        /// This is the same teardown as finish, so a rewind leaves no sprites behind and the next
        /// start respawns them.
        /// </summary>
        protected override void OnClipReset(ScriptPlayable<MultiTaskSpriteAnimationBehaviour> clip, MultiTaskSpriteAnimationBehaviour behaviour)
        {
            foreach (var spriteForTask in behaviour.spritesForTasks)
            {
                spriteForTask.sprite.EndForcedAnimation();
                cinematicData.cinematicInstance.RemoveStandaloneSprite(spriteForTask.sprite);
            }
            behaviour.spritesForTasks.Clear();
        }
    }
}
