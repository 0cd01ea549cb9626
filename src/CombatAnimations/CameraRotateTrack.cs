/*
 * Drives camera rotation from CameraRotate clips in the same pattern as the look track. On start,
 * rotation smoothing is switched off and the current rotation is stored. Updates blend toward the
 * target by eased clip progress. Finishing restores smoothing and snaps to the target, and a reset
 * restores the stored rotation.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
  [ TrackClipType( typeof(CameraRotate) ) ]
  [ TrackBindingType( typeof(UI.WorldController.PowerAnimationData) ) ]
  [ TrackColor( 0.2f, 0.2f, 0.2f ) ]
  public class CameraRotateTrack : CombatAnimationTrack<CameraRotateTrackBehaviour, CameraRotateBehaviour> { }

  public class CameraRotateTrackBehaviour : CombatAnimationTrackBehaviour<CameraRotateBehaviour>
  {
    protected override void OnClipStarted(ScriptPlayable<CameraRotateBehaviour> clip, CameraRotateBehaviour behaviour) 
    {
      powerAnimation.EnableCameraRotationSmoothing( false );
      behaviour.initialRotation = powerAnimation.GetCameraRotation();
    }

    protected override void OnClipUpdate(ScriptPlayable<CameraRotateBehaviour> clip, CameraRotateBehaviour behaviour)
    {
      // Unlike the look track, all three components are scaled by the unit direction, not just x.
      Vector3 rotation = behaviour.rotation * powerAnimation.GetTimelineUnitDirection();
      float transitionProgress = (float)( clip.GetTime() / clip.GetDuration() );
      float easingWeight = behaviour.easing.Evaluate( transitionProgress );

      // Vector3.Lerp blends each component linearly with no wrapping, so going from 350 to 10 at
      // weight 0.5 gives 180.
      powerAnimation.SetCameraRotation(
        Vector3.Lerp( behaviour.initialRotation, rotation, easingWeight )
      );
    }

    protected override void OnClipFinished(ScriptPlayable<CameraRotateBehaviour> clip, CameraRotateBehaviour behaviour)
    {
      powerAnimation.EnableCameraRotationSmoothing( true );

      // Set rotation to the end of this clip's timeline position
      Vector3 rotation = behaviour.rotation * powerAnimation.GetTimelineUnitDirection();
      powerAnimation.SetCameraRotation( rotation );
    }

    protected override void OnClipReset(ScriptPlayable<CameraRotateBehaviour> clip, CameraRotateBehaviour behaviour) 
    {
      powerAnimation.EnableCameraRotationSmoothing( false );
      // Restores the rotation captured in OnClipStarted and leaves smoothing off.
      powerAnimation.SetCameraRotation( behaviour.initialRotation );
    }
  }
}
