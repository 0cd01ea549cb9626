/*
 * Shakes the map camera vertically while a clip plays by applying a fresh offset each update after
 * removing the previous one, so offsets never pile up. Finish removes the last offset; reset
 * clears all shake on the map controller and zeroes the stored offset.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.MapCinematics
{
    public class CameraShakeTrackBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicTrackBehaviour<CameraShakeBehaviour>
    {
        #region MapCinematicTrackBehaviour

        protected override void OnClipStarted(
            ScriptPlayable<CameraShakeBehaviour> clip, CameraShakeBehaviour behaviour)
        {
            behaviour.shakeVector = Vector3.zero;
        }

        protected override void OnClipUpdate(ScriptPlayable<CameraShakeBehaviour> clip, CameraShakeBehaviour behaviour)
        {
            cinematicData.cinematicsController.MapController.ApplyCameraShakeVector(-behaviour.shakeVector);
            var time = (float)clip.GetTime() * behaviour.frequency;
            var mag = behaviour.intensity * PlayerProfile.GetScreenShakeMultiplier();
            // Swings between -mag and +mag: with intensity 0.15 and a multiplier of 1, PingPong
            // over 0 to 0.3 minus 0.15 gives offsets from -0.15 to 0.15.
            behaviour.shakeVector = Vector3.up * (Mathf.PingPong(time, mag * 2f) - mag);
            cinematicData.cinematicsController.MapController.ApplyCameraShakeVector(behaviour.shakeVector);
        }

        protected override void OnClipFinished(ScriptPlayable<CameraShakeBehaviour> clip, CameraShakeBehaviour behaviour)
        {
            cinematicData.cinematicsController.MapController.ApplyCameraShakeVector(-behaviour.shakeVector);
        }

        protected override void OnClipReset(ScriptPlayable<CameraShakeBehaviour> clip, CameraShakeBehaviour behaviour)
        {
            cinematicData.cinematicsController.MapController.ResetCameraShakeVector();
            behaviour.shakeVector = Vector3.zero;
        }
        #endregion
    }
}
