using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Peltetix.SRRW.UI;
using static Peltetix.SRRW.UI.WorldController;
using Cinemachine;

namespace Peltetix.SRRW.CombatAnimations
{
	/// <summary>
	/// A behaviour for creating camera shake effects.
	/// </summary>
	public class CameraShake : CombatAnimationClip<CameraShakeBehaviour>
	{

	}

	/// <summary>
	/// A behaviour for creating camera shake effects.
	/// </summary>
	[System.Serializable]
	public class CameraShakeBehaviour : CombatAnimationClipBehaviour
	{
		/// <summary>
		/// Whether to use a preset or a set of 2D shake parameters.
		/// </summary>
		public bool use6DShake;
		/// <summary>
		/// The shake vector applying to the front wall camera.
		/// </summary>
		public Vector3 frontShakeVector { get; set; }
		/// <summary>
		/// The shake vector applying to the back wall camera.
		/// </summary>
		public Vector3 backShakeVector { get; set; }
		/// <summary>
		/// The impulse template to use for the new 6D shakes.
		/// </summary>
		public CinemachineImpulseSource shakeTemplate;
		/// <summary>
		/// An instance of the impulse created by this clip.
		/// </summary>
		public CinemachineImpulseSource ImpulseSourceInstance { get; set; }
		/// <summary>
		/// The 2D intensity of the shake.
		/// </summary>
		public float intensity = 0.15f;
		/// <summary>
		/// The 2D frequency of the shake.
		/// </summary>
		public float frequency = 50f;
	}

	/// <summary>
	/// A track for creating camera shake effects.
	/// </summary>
	[TrackBindingType(typeof(PowerAnimationData))]
	[TrackClipType(typeof(CameraShake))]
	[TrackColor(0f, 0f, 0f)]
	public class CameraShakeTrack : CombatAnimationTrack<CameraShakeTrackBehaviour, CameraShakeBehaviour>
	{

	}

	/// <summary>
	/// An instance behaviour for camera shakes.
	/// </summary>
	public class CameraShakeTrackBehaviour : CombatAnimationTrackBehaviour<CameraShakeBehaviour>
	{
		/// <summary>
		/// Called when this clip has started.
		/// </summary>
		/// <param name="clip">The current clip tied to this behaviour.</param>
		/// <param name="behaviour">The current behaviour instance of the clip.</param>
		protected override void OnClipStarted(ScriptPlayable<CameraShakeBehaviour> clip, CameraShakeBehaviour behaviour)
		{
			// Fires the impulse once per clip run when a template is set. The null test keeps a
			// second start from spawning another instance. Only finish and reset clear the
			// instance.
			if (behaviour.shakeTemplate != null && behaviour.ImpulseSourceInstance == null)
			{
				behaviour.ImpulseSourceInstance = powerAnimation.CreateShakeImpulse(behaviour.shakeTemplate);
				behaviour.ImpulseSourceInstance.GenerateImpulse();
			}

			// Zeroed at start so the first update's subtraction removes nothing. A stale vector
			// left here would shift the cameras by its negation.
			behaviour.frontShakeVector = Vector3.zero;
			behaviour.backShakeVector = Vector3.zero;
		}

		/// <summary>
		/// Called when this clip is updated.
		/// </summary>
		/// <param name="clip">The current clip tied to this behaviour.</param>
		/// <param name="behaviour">The current behaviour instance of the clip.</param>
		protected override void OnClipUpdate(ScriptPlayable<CameraShakeBehaviour> clip, CameraShakeBehaviour behaviour)
		{
			// In 6D mode the 2D vectors are never written after the start zeroed them, so
			// finishing subtracts nothing.
			if (behaviour.use6DShake)
			{
				// Repeats the start-time check so an update reached without a start still fires
				// the impulse. The null test keeps it to one instance.
				if (behaviour.shakeTemplate != null && behaviour.ImpulseSourceInstance == null)
				{
					behaviour.ImpulseSourceInstance = powerAnimation.CreateShakeImpulse(behaviour.shakeTemplate);
					behaviour.ImpulseSourceInstance.GenerateImpulse();
				}
			}
			else
			{
				// remove original rotation
				powerAnimation.ApplyFrontCameraShakeVector(-behaviour.frontShakeVector);
				// Each stored vector is added once and later subtracted once. They must always
				// equal what is currently on the cameras, or the cameras drift.
				powerAnimation.ApplyBackCameraShakeVector(-behaviour.backShakeVector);

				// convert clip time to frequency to PingPong from 0 to amplitude and back again in a half second
				float time = (float)clip.GetTime() * behaviour.frequency;
				// 1x intensity on the front wall
				float frontIntensity = behaviour.intensity * PlayerProfile.GetScreenShakeMultiplier();
				// calculate the vector
				behaviour.frontShakeVector = Vector3.up * (Mathf.PingPong(time, frontIntensity * 2f) - frontIntensity);

				// 0.5x intensity on the back wall
				float backIntensity = behaviour.intensity * PlayerProfile.GetScreenShakeMultiplier();
				// calculate the vector
				behaviour.backShakeVector = Vector3.up * (Mathf.PingPong(time, backIntensity) - backIntensity * 0.5f);

				// add the new rotation
				powerAnimation.ApplyFrontCameraShakeVector(behaviour.frontShakeVector);
				// With intensity 0.15, a multiplier of 1 and frequency 50, at clip time 0.002 s
				// the front offset is PingPong(0.1, 0.3) - 0.15 = -0.05. The back offset is
				// PingPong(0.1, 0.15) - 0.075 = 0.025. The front swings within ±0.15 and the back
				// within ±0.075.
				powerAnimation.ApplyBackCameraShakeVector(behaviour.backShakeVector);
			}
		}

		/// <summary>
		/// Called when this clip is finished.
		/// </summary>
		/// <param name="clip">The current clip tied to this behaviour.</param>
		/// <param name="behaviour">The current behaviour instance of the clip.</param>
		protected override void OnClipFinished(ScriptPlayable<CameraShakeBehaviour> clip, CameraShakeBehaviour behaviour)
		{
			if (behaviour.ImpulseSourceInstance != null)
			{
				// Nulled after destroying so the start and update guards create a fresh impulse on
				// the next run.
				powerAnimation.DestroyShakeImpulse(behaviour.ImpulseSourceInstance);
				behaviour.ImpulseSourceInstance = null;
			}

			// remove original rotation
			powerAnimation.ApplyFrontCameraShakeVector(-behaviour.frontShakeVector);
			// Unlike reset, this removes only the offset this clip last applied instead of calling
			// ResetCameraShakeVectors.
			powerAnimation.ApplyBackCameraShakeVector(-behaviour.backShakeVector);
		}

		/// <summary>
		/// Called when this clip is forcefully reset.
		/// </summary>
		/// <param name="clip">The current clip tied to this behaviour.</param>
		/// <param name="behaviour">The current behaviour instance of the clip.</param>
		protected override void OnClipReset(ScriptPlayable<CameraShakeBehaviour> clip, CameraShakeBehaviour behaviour)
		{
			if (behaviour.ImpulseSourceInstance != null)
			{
				powerAnimation.DestroyShakeImpulse(behaviour.ImpulseSourceInstance);
				behaviour.ImpulseSourceInstance = null;
			}

			// remove original rotation
			powerAnimation.ResetCameraShakeVectors();

			// Zeroed after the camera reset so a later update or finish subtracts nothing from the
			// cleared cameras.
			behaviour.frontShakeVector = Vector3.zero;
			behaviour.backShakeVector = Vector3.zero;
		}
	}
}
