/*
 * Pans the map camera focal point between a clip's start and end positions. The focal point is
 * captured on clip start so both positions can be resolved against it; update eases by clip time,
 * finish snaps to the end and reset to the start.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    public class CameraLookTrackBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicTrackBehaviour<CameraLookBehaviour>
    {
        #region MapCinematicTrackBehaviour

        protected override void OnClipStarted(
            ScriptPlayable<CameraLookBehaviour> clip, CameraLookBehaviour behaviour)
        {
            // calculate initial position
            behaviour.initialCameraPosition = cinematicData.cinematicsController.MapController.GetCameraFocalPoint();
        }

        protected override void OnClipUpdate(ScriptPlayable<CameraLookBehaviour> clip, CameraLookBehaviour behaviour)
        {
            // Easing takes normalized time, so with the default ease-in-out curve a quarter of the
            // way through the clip yields less than a quarter of the movement.
            var factor = behaviour.easing.Evaluate((float)(clip.GetTime() / clip.GetDuration()));

            SetPosition(behaviour, factor);
        }

        protected override void OnClipFinished(ScriptPlayable<CameraLookBehaviour> clip, CameraLookBehaviour behaviour)
        {
            SetPosition(behaviour, 1f);
        }

        protected override void OnClipReset(ScriptPlayable<CameraLookBehaviour> clip, CameraLookBehaviour behaviour)
        {
            SetPosition(behaviour, 0f);
        }
        #endregion

        #region Methods
        private void SetPosition(CameraLookBehaviour behaviour, float factor)
        {
            // Both ends are recomputed on every call from the stored initial focal point, which
            // stays fixed while the camera moves.
            var startPos = behaviour.start.CalculatePosition(behaviour, behaviour.initialCameraPosition);
            var endPos = behaviour.end.CalculatePosition(behaviour, behaviour.initialCameraPosition);

            var lerped = Vector3.Lerp(startPos, endPos, factor);

            cinematicData.cinematicsController.MapController.SetCameraFocalPoint(lerped);
        }
        #endregion
    }
}
