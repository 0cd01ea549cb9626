/*
 * Timeline clip asset for map cinematics whose settings live in a SpriteAnimationBehaviour.
 */
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Peltetix.SRRW.MapCinematics
{
  public class SpriteAnimation : MapCinematicClip<SpriteAnimationBehaviour>
  {
  }
}
