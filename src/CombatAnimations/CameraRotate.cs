/*
 * Timeline clip asset whose settings live in a CameraRotateBehaviour.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
  public class CameraRotate : CombatAnimationClip<CameraRotateBehaviour>
  {
  }
}
