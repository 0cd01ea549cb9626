using UnityEngine.Playables;
using UnityEngine;
using UnityEngine.Timeline;
using System.Collections.Generic;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using static Peltetix.SRRW.UI.WorldController;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.CombatAnimations
{
	/// <summary>
	/// A behaviour for spawning and animating Lights on the battlefield.
	/// </summary>
	public class LightAnimation : CombatAnimationClip<LightAnimationBehaviour>
	{
		
	}

	/// <summary>
	/// A clip behaviour for Lights.
	/// </summary>
	[System.Serializable]
	public class LightAnimationBehaviour : CombatAnimationClipBehaviour
	{
		/// <summary>
		/// The light being used.
		/// </summary>
		public Light light;
		/// <summary>
		/// Whether the Light's transformation components should be centered on the 
		/// source and or target respectively.
		/// </summary>
		public bool centered = true;
		/// <summary>
		/// The context in which the Light is being spawned in.
		/// </summary>
		public Context context;
		/// <summary>
		/// The offset of the spawned Light's position.
		/// </summary>
		public Vector3 offset;
		/// <summary>
		/// The random variance added to the spawn position of the Light.
		/// </summary>
		public Vector3 variance;
		/// <summary>
		/// Whether the Light should spawn facing the other way.
		/// </summary>
		public bool flipHorizontal;
		/// <summary>
		/// Whether the Light should move towards a point.
		/// </summary>
		[Space(8)]
		[Header("Movement")]
		public bool move;
		/// <summary>
		/// The movement type of the Light.
		/// </summary>
		public MovementType movementType;
		/// <summary>
		/// The vector of movement when using appropriate movement types.
		/// </summary>
		public Vector3 vector;
		/// <summary>
		/// The offset applied to the movement position.
		/// </summary>
		public Vector3 moveTargetOffset;
		/// <summary>
		/// Random variance applied to the movement position.
		/// </summary>
		public Vector3 moveTargetVariance;
		/// <summary>
		/// Whether the movement position should be targeted on center.
		/// </summary>
		public bool toCenter;
		/// <summary>
		/// The height of the arc any Lights will move in.
		/// </summary>
		public float jumpHeight;
		/// <summary>
		/// The easing distribution of the movement.
		/// </summary>
		public AnimationCurve easing = AnimationCurve.Linear(0f, 0f, 1f, 1f);
		/// <summary>
		/// Controls the intensity of the spawned lights.
		/// </summary>
		[Header("Intensity")]
		public AnimationCurve intensityMultiplier = AnimationCurve.Constant(0, 1, 1);
		/// <summary>
		/// The list of spawned Lights.
		/// </summary>
		public List<Light> lights { get; set; }
		/// <summary>
		/// The list of starting positions.
		/// </summary>
		public List<Vector3> startPositions { get; set; }
		/// <summary>
		/// The list of ending positions.
		/// </summary>
		public List<Vector3> endPositions { get; set; }
		/// <summary>
		/// The starting intensity of the light.
		/// </summary>
		public float startingIntensity { get; set; }

		// as this is a class, we can store methods here
		/// <summary>
		/// Destroys all spawned Lights.
		/// </summary>
		public void DestroyLights()
		{
			for (int i = 0, iLen = lights.Count; i < iLen; i++)
				if (lights[i] != null)
					powerAnimation.DestroyLight(lights[i]);

			// Clearing the flag makes the next update respawn the lights after a finish or reset.
			initialized = false;
			lights.Clear();
			// Position lists are cleared with lights so index i stays aligned across all three.
			startPositions.Clear();
			endPositions.Clear();
		}

		/// <summary>
		/// Called when the playable is destroyed.
		/// </summary>
		public override void OnPlayableDestroy(Playable playable)
		{
			// lights is null until InitializeLights runs, so a playable destroyed before then has
			// nothing to destroy.
			if (lights != null)
				DestroyLights();
		}

		/// <summary>
		/// Whether the Light(s) have been spawned and initialized.
		/// </summary>
		public bool initialized { get; set; }

		/// <summary>
		/// The context in which the light is to be spawned in.
		/// </summary>
		public enum Context
		{
			/// <summary>
			/// For spawning from the source.
			/// </summary>
			Source,
			/// <summary>
			/// For spawning from the target.
			/// </summary>
			Target,
			/// <summary>
			/// For spawning on all targets.
			/// </summary>
			TargetAll
		};

		/// <summary>
		/// The type of movement the Light should use.
		/// </summary>
		public enum MovementType
		{
			/// <summary>
			/// Light moves to a snapshot position of the source.
			/// </summary>
			MoveToSource,
			/// <summary>
			/// Light moves towards the target(s) at the snapshot of their centers.
			/// </summary>
			MoveToTarget,
			/// <summary>
			/// Light moves towards a given vector at the snapshot of the source position.
			/// </summary>
			MoveToVector,
			/// <summary>
			/// Light moves towards the source's position, each frame.
			/// </summary>
			FollowSource,
			/// <summary>
			/// Light moves towards a given vector at the source's position, each frame.
			/// </summary>
			MoveToMovingSource,
			/// <summary>
			/// Light moves towards the target's, each frame.
			/// </summary>
			FollowTarget
		};
	}

	/// <summary>
	/// A track for handling light animations in the Timeline.
	/// </summary>
	[TrackBindingType(typeof(PowerAnimationData))]
	[TrackClipType(typeof(LightAnimation))]
	[TrackColor(0.84f, 0.09f, 0.09f)]
	public class LightAnimationTrack : CombatAnimationTrack<LightAnimationTrackBehaviour, LightAnimationBehaviour>
	{
		
	}

	/// <summary>
	/// An instance behaviour for Lights.
	/// </summary>
	public class LightAnimationTrackBehaviour : CombatAnimationTrackBehaviour<LightAnimationBehaviour>
	{
		/// <summary>
		/// Called when this clip has started.
		/// </summary>
		/// <param name="clip">The current clip tied to this behaviour.</param>
		/// <param name="behaviour">The current behaviour instance of the clip.</param>
		protected override void OnClipStarted(ScriptPlayable<LightAnimationBehaviour> clip, LightAnimationBehaviour behaviour)
		{
			// initialize lights
			InitializeLights(behaviour);
		}

		/// <summary>
		/// Called when this clip is finished.
		/// </summary>
		/// <param name="clip">The current clip tied to this behaviour.</param>
		/// <param name="behaviour">The current behaviour instance of the clip.</param>
		protected override void OnClipFinished(ScriptPlayable<LightAnimationBehaviour> clip, LightAnimationBehaviour behaviour)
		{
			// No spawned light outlives its clip. Playing the clip again respawns through the
			// initialized flag.
			behaviour.DestroyLights();
		}

		/// <summary>
		/// Called when the clip behaviour updates.
		/// </summary>
		protected override void OnClipUpdate(ScriptPlayable<LightAnimationBehaviour> clip, LightAnimationBehaviour behaviour)
		{
			// Update may run with nothing spawned, such as after finish or reset cleared the flag.
			// Spawning here covers that.
			if (!behaviour.initialized)
				InitializeLights(behaviour);

			double duration = clip.GetDuration();
			float time = (float)(clip.GetTime() / duration);

			// Intensity is updated every frame whether or not the lights move. With template
			// intensity 2 and a curve value of 0.5 at this time, each light gets 1. The default
			// constant curve of 1 keeps the template's value.
			SetIntensity(behaviour, time);

			// calculate the starting and ending positions
			if (behaviour.move)
				MoveLights(behaviour, (float)(clip.GetTime() / clip.GetDuration()));
		}

		/// <summary>
		/// Called when the clip behaviour is forcefully reset.
		/// </summary>
		protected override void OnClipReset(ScriptPlayable<LightAnimationBehaviour> clip, LightAnimationBehaviour behaviour)
		{
			// Everything is destroyed on a forced reset. The next update respawns through the
			// initialized flag.
			behaviour.DestroyLights();
		}

		/// <summary>
		/// Initializes all Lights for spawning and movement.
		/// </summary>
		/// <param name="behaviour">The behaviour instance of this clip.</param>
		private void InitializeLights(LightAnimationBehaviour behaviour)
		{
			// set-up spawn positions list
			behaviour.lights = new List<Light>();

			// Read from the template before any spawn, and read again on every initialization. The
			// curve multiplies this value rather than each light's current intensity.
			behaviour.startingIntensity = behaviour.light.intensity;

			// set-up starting and ending lists
			behaviour.startPositions = new List<Vector3>();
			// Both position lists are appended in step with lights by SpawnLight, one entry each
			// per light.
			behaviour.endPositions = new List<Vector3>();

			// the position to spawn from
			Vector3 position = Vector3.zero;

			// the movement is set up from the source and the target does not transform
			bool attachToSource = behaviour.movementType == LightAnimationBehaviour.MovementType.FollowSource && behaviour.move;
			// the movement is set up from the target and the target does not transform
			bool attachToTarget = behaviour.movementType == LightAnimationBehaviour.MovementType.FollowTarget && behaviour.move;

			// evaluate the position perspective and spawn the Light(s)
			switch (behaviour.context)
			{
				// spawn from source
				case LightAnimationBehaviour.Context.Source:
					position = powerAnimation.GetTimelineUnitPosition(behaviour.centered, false);
					SpawnLight(behaviour, position, attachToSource, attachToTarget, false);
					break;
				// spawn from target
				case LightAnimationBehaviour.Context.Target:
					// Averages all targets into one spawn point; targets at (0,0,0) and (2,4,0)
					// give (1,2,0). This expects at least one target, since the sum is divided by
					// the count.
					IList<Vector3> points = powerAnimation.GetTimelineTargetPosition(behaviour.centered);
					for (int i = 0, iLen = points.Count; i < iLen; i++)
						position += points[i];
					position /= points.Count;
					SpawnLight(behaviour, position, attachToSource, attachToTarget, false);
					break;
				// spawn from all targets
				case LightAnimationBehaviour.Context.TargetAll:
					// One light per target. The index is passed with the attach flags to
					// CreateLight.
					IList<Vector3> positions = powerAnimation.GetTimelineTargetPosition(behaviour.centered);
					for (int i = 0, iLen = positions.Count; i < iLen; i++)
						SpawnLight(behaviour, positions[i], attachToSource, attachToTarget, true, i);
					break;
			}

			behaviour.initialized = true;
		}

		/// <summary>
		/// Creates new Light(s) and adds it/them to the list of Lights.
		/// </summary>
		private void SpawnLight(LightAnimationBehaviour behaviour, Vector3 position, bool attachToSource, bool attachToTarget, bool targetAll, int targetIndex = 0)
		{
			// add a small notch so that the animation is hidden behind the unit sprite
			Vector3 spawnPosition = position + new Vector3(0, 0, -0.001f);

			// apply rotational flipping
			Quaternion spawnRotation = behaviour.light.transform.localRotation;

			// Flipping yaws the template's local rotation by 180°, turning the light to face the
			// other way.
			if (behaviour.flipHorizontal)
				spawnRotation *= Quaternion.Euler(0f, 180f, 0f);

			// apply position variance
			Vector3 variancePosition = new Vector3(
				Random.Range(-Mathf.Abs(behaviour.variance.x), Mathf.Abs(behaviour.variance.x)),
				Random.Range(-Mathf.Abs(behaviour.variance.y), Mathf.Abs(behaviour.variance.y)),
				Random.Range(-Mathf.Abs(behaviour.variance.z), Mathf.Abs(behaviour.variance.z)));

			// Offset and variance are added after the -0.001 z notch, so a nonzero offset.z or
			// variance.z changes that depth.
			spawnPosition = spawnPosition + behaviour.offset + variancePosition;

			// create the light
			behaviour.lights.Add(powerAnimation.CreateLight(behaviour.light.gameObject, spawnPosition, Vector3.one, spawnRotation, attachToSource, attachToTarget, targetIndex));
			// Keeps the randomized spawn point so Lerp movement begins exactly where the light
			// appeared.
			behaviour.startPositions.Add(spawnPosition);

			// FollowSource, FollowTarget and MoveToMovingSource keep zero as the base end point.
			// Only offset, variance and the notch are added to it.
			Vector3 movementPosition = Vector3.zero;

			// calculate ending position
			switch (behaviour.movementType)
			{
				// Source position is read once at spawn. Later source movement does not change
				// this end point.
				case LightAnimationBehaviour.MovementType.MoveToSource:
					movementPosition = powerAnimation.GetTimelineUnitPosition(behaviour.toCenter, false);
					movementPosition += behaviour.vector;
					break;
				case LightAnimationBehaviour.MovementType.MoveToTarget:
					// With TargetAll each light heads to its own target's point plus vector.
					// Otherwise every light heads to the averaged target position.
					if (targetAll)
						movementPosition = position + behaviour.vector;
					else
					{
						IList<Vector3> points = powerAnimation.GetTimelineTargetPosition(behaviour.toCenter);
						for (int i = 0, iLen = points.Count; i < iLen; i++)
							movementPosition += points[i];
						movementPosition /= points.Count;
						movementPosition += behaviour.vector;
					}
					break;
				// vector is used as the end position itself, not as an offset from the spawn
				// point.
				case LightAnimationBehaviour.MovementType.MoveToVector:
					movementPosition = behaviour.vector;
					break;
			}

			// apply movement variance
			Vector3 variancedMovementPosition = new Vector3(
				Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.x), Mathf.Abs(behaviour.moveTargetVariance.x)),
				Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.y), Mathf.Abs(behaviour.moveTargetVariance.y)),
				Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.z), Mathf.Abs(behaviour.moveTargetVariance.z)));

			movementPosition += behaviour.moveTargetOffset + variancedMovementPosition;
			// Matches the spawn notch so the same depth offset holds over the whole path.
			movementPosition += new Vector3(0f, 0f, -0.001f);

			behaviour.endPositions.Add(movementPosition);
		}

		/// <summary>
		/// Moves all Lights towards a given movement type.
		/// </summary>
		/// <param name="behaviour">The behaviour instance of this clip.</param>
		/// <param name="factor">The time interpolation.</param>
		private void MoveLights(LightAnimationBehaviour behaviour, float factor)
		{
			for (int i = 0, iLen = behaviour.lights.Count; i < iLen; i++)
			{
				// the movement type requires the light to move back towards the source's center
				if (behaviour.movementType == LightAnimationBehaviour.MovementType.MoveToMovingSource)
				{
					// get the transform
					Transform lightTransform = behaviour.lights[i].transform;

					// calculate a new movement vector
					Vector3 movingPosition = powerAnimation.GetTimelineUnitPosition(behaviour.toCenter, true);

					// apply movement variance
					Vector3 variancedMovementPosition = new Vector3(
						Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.x), Mathf.Abs(behaviour.moveTargetVariance.x)),
						Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.y), Mathf.Abs(behaviour.moveTargetVariance.y)),
						Random.Range(-Mathf.Abs(behaviour.moveTargetVariance.z), Mathf.Abs(behaviour.moveTargetVariance.z)));

					// Variance is re-rolled every update, so the chased point jitters within
					// moveTargetVariance.
					movingPosition += behaviour.moveTargetOffset + variancedMovementPosition;

					// Each step is the remaining gap × eased factor × deltaTime. A gap of 2,
					// easing 0.5 and deltaTime 0.02 move 0.02 units.
					Vector3 vector = (movingPosition - lightTransform.position);

					// apply vector
					lightTransform.position += (vector * behaviour.easing.Evaluate(factor)) * Time.deltaTime;

					// This mode moves the transform directly, bypassing the stored start and end
					// positions and MoveLight.
					continue;
				}

				// vector
				Vector3 startPosition = behaviour.startPositions[i];
				Vector3 endPosition = behaviour.endPositions[i];
				Vector3 lerpVector = Vector3.Lerp(startPosition, endPosition, behaviour.easing.Evaluate(factor));
				// Arc weight is 1 - 4(f - 0.5)². It is 0 at both ends and 1 at mid clip, so the
				// light peaks at jumpHeight when f = 0.5.
				Vector3 jumpVector = Vector3.Lerp(Vector3.zero, Vector3.up * behaviour.jumpHeight, Mathf.Pow(factor - 0.5f, 2) * -4f + 1);

				powerAnimation.MoveLight(behaviour.lights[i], lerpVector + jumpVector);
			}
		}

		/// <summary>
		/// Sets all the Lights intensity values using the animation curve.
		/// </summary>
		/// <param name="behaviour">The behaviour instance of this clip.</param>
		/// <param name="time">The time interpolation.</param>
		private void SetIntensity(LightAnimationBehaviour behaviour, float time)
		{
			// evaluate and set the intensity for each light
			for (int i = 0, iLen = behaviour.lights.Count; i < iLen; i ++ )
			{
				// evaluate the intensity
				float intensity = behaviour.startingIntensity * behaviour.intensityMultiplier.Evaluate(time);

				// apply the intensity to the light
				powerAnimation.SetLightIntensity(behaviour.lights[i], intensity);
			}
		}
	}
}
