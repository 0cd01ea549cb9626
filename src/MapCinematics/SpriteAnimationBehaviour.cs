/*
 * Per-clip settings for playing a sprite animation on a map actor. They cover which actor to use,
 * the animation asset, looping or holding, optional eased movement between two positions, and
 * options that apply only to standalone or non-standalone actors.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
  [System.Serializable]
  public class SpriteAnimationBehaviour : MapCinematicClipBehaviour
  {
    /// <summary>
    /// Set when the track spawns a standalone sprite and cleared when the track removes it.
    /// </summary>
    public GenericSpriteActor standaloneSpriteActor { get; set; }

    public enum Actor
    {
      Player,
      SourceTask,
      Standalone,
      TargetTask,
      TargetEnemySquad,
      Adversary,
    }

    public enum Shader
    {
      Default,
      Transparent,
      NoClipping
    }
    
    public Actor actor;

    public SpriteAnimationAsset spriteAnimationAsset;

    public bool looping;

    public bool hold;
    
    public AnimationCurve easing = AnimationCurve.EaseInOut( 0, 0, 1, 1 );

    [Header( "Movement" )]
    
    public bool move;

    public Position startPosition;
  
    public Position endPosition;

    [Header( "Non-Standalone Only" )] public bool backToIdle = true;

    [Header( "Standalone Only" )]
    public Shader shader;

    /// <summary>
    /// Removes a standalone sprite that is still present when the playable is destroyed, such as
    /// when the graph is torn down mid-clip.
    /// </summary>
    public override void OnPlayableDestroy(Playable playable)
    {
      if( standaloneSpriteActor != null ) 
      {
        standaloneSpriteActor.EndForcedAnimation();
        cinematicData.cinematicInstance.RemoveStandaloneSprite( standaloneSpriteActor );
      }
    }
  }
}
