/*
 * Per-clip settings for moving the camera focal point: look mode, offset vector, easing curve,
 * follow strength, and the start point captured at clip start.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.CombatAnimations
{
  [System.Serializable]
  public class CameraLookBehaviour : CombatAnimationClipBehaviour
  {
    public LookType lookType;
    public Vector3 vector;
    public AnimationCurve easing = AnimationCurve.EaseInOut( 0, 0, 1, 1 );

    [Range( 0f, 1f )]
    public float followStrength = 1f;

    public Vector3 initialPosition { get; set; }

    public enum LookType
    {
      ResetToCenter,
      MoveToVector,
      FollowSource,
      FollowTarget
    }

    /// <summary>
    /// Re-enables camera smoothing whenever the playable is destroyed, covering clips torn down
    /// before OnClipFinished runs.
    /// </summary>
    public override void OnPlayableDestroy(Playable playable)
    {
      powerAnimation?.EnableCameraSmoothing( true );
    }
  }
}
