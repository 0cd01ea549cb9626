/*
 * Per-clip camera rotation settings: target rotation, easing curve and the rotation captured at
 * clip start; destroying the playable re-enables rotation smoothing.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.CombatAnimations
{
  [System.Serializable]
  public class CameraRotateBehaviour : CombatAnimationClipBehaviour
  {
    public Vector3 rotation;
    public Vector3 initialRotation { get; set; }
    public AnimationCurve easing = AnimationCurve.EaseInOut( 0, 0, 1, 1 );

    public override void OnPlayableDestroy(Playable playable)
    {
      powerAnimation?.EnableCameraRotationSmoothing( true );
    }
  }
}
