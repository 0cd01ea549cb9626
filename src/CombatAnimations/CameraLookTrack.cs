/*
 * Drives the camera focal point from CameraLook clips. On start, smoothing is switched off and the
 * current focal point is stored. Each update blends from that stored point toward the target from
 * GetLookPosition by the eased clip progress. Finishing turns smoothing back on and snaps to the
 * target, while a reset returns to the stored start point.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
  [ TrackClipType( typeof(CameraLook) ) ]
  [ TrackBindingType( typeof(UI.WorldController.PowerAnimationData) ) ]
  [ TrackColor( 0.2f, 0.2f, 0.2f ) ]
  public class CameraLookTrack : CombatAnimationTrack<CameraLookTrackBehaviour, CameraLookBehaviour> { }

  public class CameraLookTrackBehaviour : CombatAnimationTrackBehaviour<CameraLookBehaviour>
  {
    protected override void OnClipStarted(ScriptPlayable<CameraLookBehaviour> clip, CameraLookBehaviour behaviour) 
    {
      powerAnimation.EnableCameraSmoothing( false );

      // Captured once per start; the update blend begins here and OnClipReset restores it.
      behaviour.initialPosition = powerAnimation.GetCameraFocalPoint();
    }

    protected override void OnClipUpdate(ScriptPlayable<CameraLookBehaviour> clip, CameraLookBehaviour behaviour)
    {
      Vector3 lookPos = GetLookPosition( behaviour );

      // Clip-local time over duration, so 0 at the clip's start and 1 at its end; 0.5 s into a 2 s
      // clip gives 0.25.
      float transitionProgress = (float)( clip.GetTime() / clip.GetDuration() );
      float easingWeight = behaviour.easing.Evaluate( transitionProgress );

      // With the default EaseInOut curve, progress 0.5 weighs 0.5, so blending from (0,0,0) toward
      // (4,2,0) gives (2,1,0).
      powerAnimation.SetCameraFocalPoint( 
        Vector3.Lerp( behaviour.initialPosition, lookPos, easingWeight ) 
      );
    }

    protected override void OnClipFinished(ScriptPlayable<CameraLookBehaviour> clip, CameraLookBehaviour behaviour)
    {
      powerAnimation.EnableCameraSmoothing( true );

      Vector3 lookPos = GetLookPosition( behaviour );

      // Set look position to the end of this clip's timeline position
      powerAnimation.SetCameraFocalPoint( lookPos );
    }

    protected override void OnClipReset(ScriptPlayable<CameraLookBehaviour> clip, CameraLookBehaviour behaviour) 
    {
      powerAnimation.EnableCameraSmoothing( false );
      powerAnimation.SetCameraFocalPoint( behaviour.initialPosition );
    }

    private Vector3 GetLookPosition( CameraLookBehaviour behaviour )
    {
      Vector3 lookPos = Vector3.zero;
      Vector3 vector = behaviour.vector;

      // Only the x offset is scaled by the unit direction, so a direction of -1 mirrors the offset
      // horizontally.
      vector.x *= powerAnimation.GetTimelineUnitDirection();

      switch( behaviour.lookType )
      {
        case CameraLookBehaviour.LookType.ResetToCenter:
          lookPos = Vector3.zero;
          break;
        case CameraLookBehaviour.LookType.MoveToVector:
          lookPos = vector;
          break;
        case CameraLookBehaviour.LookType.FollowSource:
          Vector3 sourceFocalPoint = powerAnimation.GetTimelineUnitFocalPoint();
          sourceFocalPoint.z = 0;
          // z is dropped from the focal point before the offset is added, and followStrength
          // scales the sum: focal (3,1,5), vector (1,0,0), direction 1 and strength 0.5 give
          // (2,0.5,0).
          lookPos = ( sourceFocalPoint + vector ) * behaviour.followStrength;
          break;
        case CameraLookBehaviour.LookType.FollowTarget:
          Vector3 targetFocalPoint = powerAnimation.GetTimelineTargetFocalPoint();
          targetFocalPoint.z = 0;
          lookPos = ( targetFocalPoint + vector ) * behaviour.followStrength;
          break;
      }

      return lookPos;
    }
  }
}
