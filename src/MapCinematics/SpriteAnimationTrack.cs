/*
 * Applies SpriteAnimation clips to map actors. Each callback resolves the clip's actor choice to a
 * MapActor: the player, an optional source, target, enemy squad or adversary actor, or a
 * standalone sprite spawned for the clip. It then drives that actor's forced animation: begin on
 * start, set a frame on update, and end on finish or reset. When move is set, the resolved actor
 * is placed at the start position, eased toward the end during updates, snapped to the end on
 * finish and put back at the start on reset.
 */
using System;
using System.Linq;
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Object = System.Object;

namespace Peltetix.SRRW.MapCinematics
{
  [ TrackClipType( typeof(SpriteAnimation) ) ]
	[ TrackBindingType( typeof(MapCinematicData) ) ]
	[ TrackColor( 1f, 1f, 0.0f ) ]
  public class SpriteAnimationTrack : MapCinematicTrack<SpriteAnimationTrackBehaviour, SpriteAnimationBehaviour> { }

  public class SpriteAnimationTrackBehaviour : MapCinematicTrackBehaviour<SpriteAnimationBehaviour>
  {
    protected override void OnClipStarted(ScriptPlayable<SpriteAnimationBehaviour> clip, SpriteAnimationBehaviour behaviour)
    {
      MapActor actor = null;

      switch( behaviour.actor )
      {
        case SpriteAnimationBehaviour.Actor.Player:
          // The player actor is used without a null check; the other actors are checked first. The
          // animation begins only when an asset is set, but actor is assigned either way so
          // movement can still apply.
          if( behaviour.spriteAnimationAsset != null )
          {
            cinematicData.cinematicsController.PlayerActor.BeginForcedAnimation( behaviour.spriteAnimationAsset );
          }

          actor = cinematicData.cinematicsController.PlayerActor;
          break;
        case SpriteAnimationBehaviour.Actor.SourceTask:
          // A null source actor leaves actor null, which skips both animation and movement.
          if( cinematicData.sourceTaskActor != null )
          {
            if( behaviour.spriteAnimationAsset != null ) 
            {
              cinematicData.sourceTaskActor.BeginForcedAnimation( behaviour.spriteAnimationAsset );
            }
            
            actor = cinematicData.sourceTaskActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.TargetTask:
          if( cinematicData.targetTaskActor != null )
          {
            if( behaviour.spriteAnimationAsset != null )
            {
              cinematicData.targetTaskActor.BeginForcedAnimation( behaviour.spriteAnimationAsset );
            }
            actor = cinematicData.targetTaskActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.TargetEnemySquad:
          if( cinematicData.targetEnemySquadActor != null )
          {
            if( behaviour.spriteAnimationAsset != null )
            {
              cinematicData.targetEnemySquadActor.BeginForcedAnimation( behaviour.spriteAnimationAsset );
            }
            actor = cinematicData.targetEnemySquadActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.Standalone:
          // A sprite is spawned only if none exists for this behaviour; when one already exists,
          // actor stays null and no start position is applied.
          if( behaviour.standaloneSpriteActor == null )
          {
            // The cinematic instance provides the sprite and also takes it back through
            // RemoveStandaloneSprite.
            behaviour.standaloneSpriteActor = cinematicData.cinematicInstance.SpawnStandaloneSprite();
            Material material = null;

            // The shader choice picks one of three MapController materials; any other value leaves
            // material null.
            switch( behaviour.shader )
            {
              case SpriteAnimationBehaviour.Shader.Default:
                material = cinematicData.cinematicsController.MapController.DefaultMaterial;
                break;
              case SpriteAnimationBehaviour.Shader.Transparent:
                material = cinematicData.cinematicsController.MapController.TransparentMaterial;
                break;
              case SpriteAnimationBehaviour.Shader.NoClipping:
                material = cinematicData.cinematicsController.MapController.NoClippingMaterial;
                break;
            }

            behaviour.standaloneSpriteActor.SetMaterial( material );
            behaviour.standaloneSpriteActor.BeginForcedAnimation(behaviour.spriteAnimationAsset);
            actor = behaviour.standaloneSpriteActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.Adversary:
          if( cinematicData.adversaryActor != null )
          {
            if( behaviour.spriteAnimationAsset != null )
            {
              cinematicData.adversaryActor.BeginForcedAnimation( behaviour.spriteAnimationAsset );
            }

            actor = cinematicData.adversaryActor;
          }
          break;
      }

      // This uses the same CalculatePosition call as the update's start point, so with the default
      // easing curve the first update begins where this step leaves the actor.
      if( actor != null && behaviour.move )
      {
        actor.Position = behaviour.startPosition
          .CalculatePosition( behaviour, Vector3.zero );
      }
    }

    /// <summary>
    /// Computes one frame index from clip-local time and hands it to the resolved actor. With move
    /// set, it also positions that actor along an eased path.
    /// </summary>
    protected override void OnClipUpdate(ScriptPlayable<SpriteAnimationBehaviour> clip, SpriteAnimationBehaviour behaviour)
    {
      // Stays 0 when no asset is set.
      int frame = 0;
      MapActor actor = null;

      if( behaviour.spriteAnimationAsset != null )
      {
        double clipDuration = clip.GetDuration();
        int frameCount = behaviour.spriteAnimationAsset.frames.Count;
        // Time one pass of the animation takes at its own fps; 8 frames at 4 fps play in 2 s.
        var animationPlaybackDuration = frameCount / behaviour.spriteAnimationAsset.fps;
        double time = clip.GetTime();

        if( behaviour.looping ) 
        {
          // Looping wraps past the last frame: 8 frames over 2 s at time 2.5 gives (2.5/2)*8 = 10,
          // and 10 % 8 = 2, so frame 2.
          frame = (int)Math.Floor( ( time / animationPlaybackDuration) * frameCount % frameCount );
        }
        else if( behaviour.hold )
        {
          // Hold plays at the asset's fps and then stays on the last frame: at time 2.5 the same
          // asset gives min(10, 7) = 7. The int cast truncates any fraction.
          frame = (int)Math.Min( ( time / animationPlaybackDuration) * frameCount, frameCount - 1 );
        }
        else
        {
          // Otherwise the frames are stretched across the whole clip regardless of fps: 8 frames
          // in a 4 s clip at time 1 give floor(0.25*8) = 2.
          frame = (int)Math.Floor((time / clipDuration) * frameCount);
        }
      }

      // The actor is resolved again on every update rather than stored from OnClipStarted.
      switch( behaviour.actor )
      {
        case SpriteAnimationBehaviour.Actor.Player:
          if( behaviour.spriteAnimationAsset != null )
          {
            cinematicData.cinematicsController.PlayerActor.UpdateForcedAnimation( frame );
          }

          actor = cinematicData.cinematicsController.PlayerActor;
          break;
        case SpriteAnimationBehaviour.Actor.SourceTask:
          if( cinematicData.sourceTaskActor != null )
          {
            if( behaviour.spriteAnimationAsset != null ) 
            { 
              cinematicData.sourceTaskActor.UpdateForcedAnimation( frame );
            }

            actor = cinematicData.sourceTaskActor;
          }

          break;
        case SpriteAnimationBehaviour.Actor.TargetTask:
          if( cinematicData.targetTaskActor != null )
          {
            if( behaviour.spriteAnimationAsset != null )
            {
              cinematicData.targetTaskActor.UpdateForcedAnimation( frame );
            }

            actor = cinematicData.targetTaskActor;
          }

          break;
        case SpriteAnimationBehaviour.Actor.TargetEnemySquad:
          if( cinematicData.targetEnemySquadActor != null )
          {
            if( behaviour.spriteAnimationAsset != null )
            {
              cinematicData.targetEnemySquadActor.UpdateForcedAnimation( frame );
            }

            actor = cinematicData.targetEnemySquadActor;
          }

          break;
        case SpriteAnimationBehaviour.Actor.Standalone:
          if( behaviour.standaloneSpriteActor != null )
          {
            // The standalone sprite gets the frame even without an asset, in which case the frame
            // is 0.
            behaviour.standaloneSpriteActor.UpdateForcedAnimation( frame );
            actor = behaviour.standaloneSpriteActor;
          }

          break;
        case SpriteAnimationBehaviour.Actor.Adversary:
          if( cinematicData.adversaryActor != null )
          {
            if( behaviour.spriteAnimationAsset != null )
            {
              cinematicData.adversaryActor.UpdateForcedAnimation( frame );
            }

            actor = cinematicData.adversaryActor;
          }

          break;
      }

      if( actor != null && behaviour.move )
      {
        
        var weight = behaviour.easing.Evaluate((float)(clip.GetTime() / clip.GetDuration()));

        // Start and end are recomputed on every frame rather than cached from OnClipStarted.
        var start = behaviour.startPosition
          .CalculatePosition( behaviour, Vector3.zero );

        var end = behaviour.endPosition
          .CalculatePosition( behaviour, Vector3.zero );

        // 1 s into a 4 s clip is progress 0.25, which the default EaseInOut curve maps to 0.15625.
        // Blending from (0,0,0) to (4,0,0) with that weight gives (0.625,0,0).
        Vector3 pos = Vector3.Lerp(start, end, weight);

        actor.Position = pos;
      }
    }

    /// <summary>
    /// Ends the forced animation only when an asset is set and backToIdle is true; otherwise the
    /// forced animation is left on the actor after the clip.
    /// </summary>
    protected override void OnClipFinished(ScriptPlayable<SpriteAnimationBehaviour> clip, SpriteAnimationBehaviour behaviour)
    {
      MapActor actor = null;

      switch( behaviour.actor )
      {
        case SpriteAnimationBehaviour.Actor.Player:
          if( behaviour.spriteAnimationAsset != null && behaviour.backToIdle )
          {
            cinematicData.cinematicsController.PlayerActor.EndForcedAnimation();
          }

          actor = cinematicData.cinematicsController.PlayerActor;
          break;
        case SpriteAnimationBehaviour.Actor.SourceTask:
          if( cinematicData.sourceTaskActor != null )
          {
            if( behaviour.spriteAnimationAsset != null && behaviour.backToIdle ) 
            {
              cinematicData.sourceTaskActor.EndForcedAnimation();
            }
            
            actor = cinematicData.sourceTaskActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.TargetTask:
          if( cinematicData.targetTaskActor != null )
          {
            if( behaviour.spriteAnimationAsset != null && behaviour.backToIdle )
            {
              cinematicData.targetTaskActor.EndForcedAnimation();
            }
            actor = cinematicData.targetTaskActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.TargetEnemySquad:
          if( cinematicData.targetEnemySquadActor != null )
          {
            if( behaviour.spriteAnimationAsset != null && behaviour.backToIdle )
            {
              cinematicData.targetEnemySquadActor.EndForcedAnimation();
            }
            actor = cinematicData.targetEnemySquadActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.Standalone:
          if( behaviour.standaloneSpriteActor != null )
          {
            // A standalone sprite, when present, is ended and removed, and the field is cleared so
            // OnPlayableDestroy does not remove it again. Actor stays null, so no end position is
            // applied to it.
            behaviour.standaloneSpriteActor.EndForcedAnimation();
            cinematicData.cinematicInstance.RemoveStandaloneSprite( behaviour.standaloneSpriteActor );
            behaviour.standaloneSpriteActor = null;
          }
          break;
        case SpriteAnimationBehaviour.Actor.Adversary:
          if( cinematicData.adversaryActor != null )
          {
            if( behaviour.spriteAnimationAsset != null && behaviour.backToIdle )
            {
              cinematicData.adversaryActor.EndForcedAnimation();
            }

            actor = cinematicData.adversaryActor;
          }

          break;
      }

      // Snaps to the exact end position, since the last update may have run before the clip's
      // final time.
      if( actor != null && behaviour.move )
      {
        actor.Position = behaviour.endPosition
          .CalculatePosition( behaviour, Vector3.zero );
      }
    }

    /// <summary>
    /// Undoes the clip when scrubbing backward. The forced animation ends regardless of backToIdle
    /// or whether an asset was set, a standalone sprite is removed, and a moving actor returns to
    /// its start position.
    /// </summary>
    protected override void OnClipReset(ScriptPlayable<SpriteAnimationBehaviour> clip, SpriteAnimationBehaviour behaviour)
    {
      MapActor actor = null;

      switch( behaviour.actor )
      {
        case SpriteAnimationBehaviour.Actor.Player:
          // As in OnClipStarted, the player actor is not null-checked.
          cinematicData.cinematicsController.PlayerActor.EndForcedAnimation();
          actor = cinematicData.cinematicsController.PlayerActor;
          break;
        case SpriteAnimationBehaviour.Actor.SourceTask:
          if( cinematicData.sourceTaskActor != null )
          {
            cinematicData.sourceTaskActor.EndForcedAnimation();
            actor = cinematicData.sourceTaskActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.TargetTask:
          if( cinematicData.targetTaskActor != null )
          {
            cinematicData.targetTaskActor.EndForcedAnimation();
            actor = cinematicData.targetTaskActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.TargetEnemySquad:
          if( cinematicData.targetEnemySquadActor != null )
          {
            cinematicData.targetEnemySquadActor.EndForcedAnimation();
            actor = cinematicData.targetEnemySquadActor;
          }
          break;
        case SpriteAnimationBehaviour.Actor.Standalone:
          if( behaviour.standaloneSpriteActor != null )
          {
            behaviour.standaloneSpriteActor.EndForcedAnimation();
            cinematicData.cinematicInstance.RemoveStandaloneSprite( behaviour.standaloneSpriteActor );
            behaviour.standaloneSpriteActor = null;
          }
          break;
        case SpriteAnimationBehaviour.Actor.Adversary:
          if( cinematicData.adversaryActor != null )
          {
            cinematicData.adversaryActor.EndForcedAnimation();
            actor = cinematicData.adversaryActor;
          }

          break;
      }

      // The start position is recomputed with CalculatePosition rather than read from a stored
      // value.
      if( actor != null && behaviour.move )
      {
        actor.Position = behaviour.startPosition
          .CalculatePosition( behaviour, Vector3.zero );
      }
    }
  }
}
