using UnityEngine.Playables;
using UnityEngine;
using UnityEngine.Timeline;
using System.Collections.Generic;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using static Peltetix.SRRW.UI.WorldController;
using Peltetix.SRRW.Data;

using Math = System.Math;

namespace Peltetix.SRRW.CombatAnimations
{
	/// <summary>
	/// A behaviour for spawning and animating EffectSprites on the battlefield.
	/// </summary>
	public class EffectSpriteAnimation : CombatAnimationClip<EffectSpriteAnimationBehaviour>
	{
		
	}

	/// <summary>
	/// A clip behaviour for EffectSprites.
	/// </summary>
	[System.Serializable]
	public class EffectSpriteAnimationBehaviour : CombatAnimationClipBehaviour
	{
		/// <summary>
		/// The sprite animation being used.
		/// </summary>
		[Header("Effect Sprite")]
		public SpriteAnimationAsset effectSpriteAnimationAsset;
		/// <summary>
		/// The starting frame to spawn the EffectSprite on.
		/// </summary>
		public int startFrame;
		/// <summary>
		/// The ending frame of the EffectSprite.
		/// </summary>
		public int endFrame;
		/// <summary>
		/// The renderer used for the EffectSprite.
		/// </summary>
		public RenderMode renderMode;
		/// <summary>
		/// Whether EffectSprites should spawn facing the other way.
		/// </summary>
		public bool flipHorizontal;
		/// <summary>
		/// Whether the EffectSprite should immediately loop.
		/// </summary>
		public bool looping;
		/// <summary>
		/// Whether the EffectSprite should hold its last frame.
		/// </summary>
		public bool hold;
		/// <summary>
		/// Whether the EffectSprite's transformation components should be centered on the 
		/// source and or target respectively.
		/// </summary>
		public bool centered = true;
		/// <summary>
		/// The rotation of the spawned EffectSprite.
		/// </summary>
		[Header("Transformations")]
		public Vector3 spawnRotation = Vector3.zero;
		/// <summary>
		/// The scale of the spawned EffectSprite.
		/// </summary>
		public Vector3 spawnScale = Vector3.one;
		/// <summary>
		/// The context in which the EffectSprite is being spawned in.
		/// </summary>
		[Header("Spawn Position")]
		public Context context;
		/// <summary>
		/// The offset of the spawned EffectSprite's position.
		/// </summary>
		public Vector3 offset;
		/// <summary>
		/// The random variance added to the spawn position of the EffectSprite.
		/// </summary>
		public Vector3 variance;
		/// <summary>
		/// Whether the EffectSprite should move towards a point.
		/// </summary>
		[Header("Movement")]
		public bool move;
		/// <summary>
		/// The movement type of the EffectSprite.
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
		/// The height of the arc any EffectSprites will move in.
		/// </summary>
		public float jumpHeight;
		/// <summary>
		/// The easing distribution of the movement.
		/// </summary>
		public AnimationCurve easing = AnimationCurve.Linear(0f, 0f, 1f, 1f);
		/// <summary>
		/// The list of spawned EffectSprites.
		/// </summary>
		public List<EffectSprite> effectSprites { get; set; }
		/// <summary>
		/// The list of starting positions.
		/// </summary>
		public List<Vector3> startPositions { get; set; }
		/// <summary>
		/// The list of ending positions.
		/// </summary>
		public List<Vector3> endPositions { get; set; }

		// as this is a class, we can store methods here
		/// <summary>
		/// Destroys all spawned EffectSprites.
		/// </summary>
		public void DestroyEffectSprites()
		{
			// Assumes InitializeEffectSprites has created the three lists. OnPlayableDestroy
			// checks for that first.
			for (int i = 0, iLen = effectSprites.Count; i < iLen; i++)
			{
				// Skips entries that are already gone rather than destroying them twice.
				if (effectSprites[i] != null)
				{
					powerAnimation.DestroyEffectSprite(effectSprites[i]);
				}
			}

			// Clearing the flag makes the next update respawn everything. A clip played again
			// after finishing gets fresh sprites.
			initialized = false;
			// All three lists are cleared together. startPositions[i] and endPositions[i] must
			// stay aligned with effectSprites[i].
			effectSprites.Clear();
			startPositions.Clear();
			endPositions.Clear();
		}

		/// <summary>
		/// Called when the playable is destroyed.
		/// </summary>
		public override void OnPlayableDestroy(Playable playable)
		{
			// effectSprites is null until the first initialization, so a playable destroyed before
			// then has nothing to clean up.
			if (effectSprites != null)
				DestroyEffectSprites();
		}

		/// <summary>
		/// The context in which the EffectSprite is to be spawned in.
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
		/// The type of renderer to apply to the EffectSprite.
		/// </summary>
		public enum RenderMode
		{
			/// <summary>
			/// The normal and recommended sprite renderer.
			/// </summary>
			Normal,
			/// <summary>
			/// A sprite renderer that will render on top of everything (other than special FX).
			/// </summary>
			NoClipping,
			/// <summary>
			/// A sprite renderer that is unlit.
			/// </summary>
			Unlit
		};

		/// <summary>
		/// The type of movement the EffectSprite should use.
		/// </summary>
		public enum MovementType
		{
			/// <summary>
			/// EffectSprite moves to a snapshot position of the source.
			/// </summary>
			MoveToSource,
			/// <summary>
			/// EffectSprite moves towards the target(s) at the snapshot of their centers.
			/// </summary>
			MoveToTarget,
			/// <summary>
			/// EffectSprite moves towards a given vector at the snapshot of the source position.
			/// </summary>
			MoveToVector,
			/// <summary>
			/// EffectSprite moves towards the source's position, each frame.
			/// </summary>
			FollowSource,
			/// <summary>
			/// EffectSprite moves towards a given vector at the source's position, each frame.
			/// </summary>
			MoveToMovingSource,
			/// <summary>
			/// EffectSprite moves towards the target's, each frame.
			/// </summary>
			FollowTarget
		};

		/// <summary>
		/// Whether the EffectSprite(s) have been spawned and initialized.
		/// </summary>
		public bool initialized { get; set; }
	}

	/// <summary>
	/// A track for handling EffectSprite animations in the Timeline.
	/// </summary>
	[TrackBindingType(typeof(PowerAnimationData))]
	[TrackClipType(typeof(EffectSpriteAnimation))]
	[TrackColor(1f, 0.5f, 0f)]
	public class EffectSpriteAnimationTrack : CombatAnimationTrack<EffectSpriteAnimationTrackBehaviour, EffectSpriteAnimationBehaviour>
	{
		
	}

	/// <summary>
	/// An instance behaviour for EffectSprites.
	/// </summary>
	public class EffectSpriteAnimationTrackBehaviour : CombatAnimationTrackBehaviour<EffectSpriteAnimationBehaviour>
	{
		/// <summary>
		/// Called when this clip has started.
		/// </summary>
		/// <param name="clip">The current clip tied to this behaviour.</param>
		/// <param name="behaviour">The current behaviour instance of the clip.</param>
		protected override void OnClipStarted(ScriptPlayable<EffectSpriteAnimationBehaviour> clip, EffectSpriteAnimationBehaviour behaviour)
		{
			// initialize sprites
			InitializeEffectSprites(behaviour);
		}

		/// <summary>
		/// Called when this clip is finished.
		/// </summary>
		/// <param name="clip">The current clip tied to this behaviour.</param>
		/// <param name="behaviour">The current behaviour instance of the clip.</param>
		protected override void OnClipFinished(ScriptPlayable<EffectSpriteAnimationBehaviour> clip, EffectSpriteAnimationBehaviour behaviour)
		{
			// destroy any effect sprites
			behaviour.DestroyEffectSprites();
		}

		/// <summary>
		/// Called when the clip behaviour updates.
		/// </summary>
		protected override void OnClipUpdate(ScriptPlayable<EffectSpriteAnimationBehaviour> clip, EffectSpriteAnimationBehaviour behaviour)
		{
			// Update may run with nothing spawned, such as after finish or reset cleared the flag.
			// Spawning here covers that.
			if (!behaviour.initialized)
				InitializeEffectSprites(behaviour);

			double duration = clip.GetDuration();
			// Frame numbers are 1-based, and 0 or less means the first or last frame. endIndex is
			// a frame count, not an index: startFrame 3 and endFrame 6 give a count of 4, covering
			// frames[2] to frames[5]. This expects startFrame ≤ endFrame ≤ frames.Count.
			int startIndex = behaviour.startFrame > 0 ? behaviour.startFrame : 1;
			int endIndex = (behaviour.endFrame > 0 ? behaviour.endFrame : behaviour.effectSpriteAnimationAsset.frames.Count) - startIndex + 1;
			// Length of the chosen range at the asset's fps. Looping and hold pace frames by this,
			// while play-once stretches the range over the clip duration instead.
			float length = endIndex / behaviour.effectSpriteAnimationAsset.fps;

			// With 24 frames at 12 fps (length 2 s) and time 2.5 s, looping gives 30 % 24 = 6, so
			// frames[6]. Hold clamps 30 to 23, the last frame. Play-once in a 4 s clip gives
			// floor(2.5 / 4 × 24) = 15.
			double time = clip.GetTime();

			// calculate the frame
			int index = 0;

			// the frame should loop
			if (behaviour.looping)
				index = (int)(Math.Floor(time / length * endIndex % endIndex)) + startIndex - 1;
			// the frame should hold on its last frame
			else if (behaviour.hold)
				index = (int)(Math.Min(time / length * endIndex, endIndex - 1)) + startIndex - 1;
			// the frame should play through once
			else
				index = (int)(Math.Min(Math.Floor(time / duration * endIndex), endIndex - 1)) + startIndex - 1;

			// calculate the starting and ending positions
			if (behaviour.move)
			{
				// Linear progress 0..1 over the clip. Easing is applied inside MoveEffectSprites.
				float movementFactor = (float)(clip.GetTime() / clip.GetDuration());
				MoveEffectSprites(behaviour, movementFactor);
			}

			// set frame of all spawned sprites
			for (int i = 0, iLen = behaviour.effectSprites.Count; i < iLen; i++)
				behaviour.effectSprites[i].SetFrame(behaviour.effectSpriteAnimationAsset.frames[index], behaviour.effectSpriteAnimationAsset.pivot);
		}

		/// <summary>
		/// Called when the clip behaviour is forcefully reset.
		/// </summary>
		protected override void OnClipReset(ScriptPlayable<EffectSpriteAnimationBehaviour> clip, EffectSpriteAnimationBehaviour behaviour)
		{
			// Everything is destroyed on a forced reset. The next update respawns through the
			// initialized flag.
			behaviour.DestroyEffectSprites();
		}

		/// <summary>
		/// Initializes all EffectSprites for spawning and movement.
		/// </summary>
		/// <param name="behaviour">The behaviour instance of this clip.</param>
		private void InitializeEffectSprites(EffectSpriteAnimationBehaviour behaviour)
		{
			// set-up spawn positions list
			behaviour.effectSprites = new List<EffectSprite>();
			// Both position lists are appended in step with effectSprites by SpawnEffectSprite,
			// one entry each per sprite.
			behaviour.startPositions = new List<Vector3>();
			behaviour.endPositions = new List<Vector3>();

			// the position to spawn from
			Vector3 position = Vector3.zero;

			// the movement is set up from the source and the target does not transform
			bool attachToSource = behaviour.movementType == EffectSpriteAnimationBehaviour.MovementType.FollowSource && behaviour.move;
			// the movement is set up from the target and the target does not transform
			bool attachToTarget = behaviour.movementType == EffectSpriteAnimationBehaviour.MovementType.FollowTarget && behaviour.move;

			// evaluate the position perspective and spawn the EffectSprite(s)
			switch (behaviour.context)
			{
				// spawn from source
				case EffectSpriteAnimationBehaviour.Context.Source:
					position = powerAnimation.GetTimelineUnitPosition(behaviour.centered, false);
					SpawnEffectSprite(behaviour, position, attachToSource, attachToTarget, false);
					break;
				// spawn from target
				case EffectSpriteAnimationBehaviour.Context.Target:
					// Averages all targets into one spawn point; targets at (0,0,0) and (2,4,0)
					// give (1,2,0). This expects at least one target, since the sum is divided by
					// the count.
					IList<Vector3> points = powerAnimation.GetTimelineTargetPosition(behaviour.centered);
					for (int i = 0, iLen = points.Count; i < iLen; i++)
						position += points[i];
					position /= points.Count;
					SpawnEffectSprite(behaviour, position, attachToSource, attachToTarget, false);
					break;
				// spawn from all targets
				case EffectSpriteAnimationBehaviour.Context.TargetAll:
					// One sprite per target. The index is passed with the attach flags to
					// CreateEffectSprite.
					IList<Vector3> positions = powerAnimation.GetTimelineTargetPosition(behaviour.centered);
					for (int i = 0, iLen = positions.Count; i < iLen; i++)
						SpawnEffectSprite(behaviour, positions[i], attachToSource, attachToTarget, true, i);
					break;
			}

			behaviour.initialized = true;
		}


		/// <summary>
		/// Creates new EffectSprite(s) and adds it/them to the list of EffectSprites.
		/// </summary>
		private void SpawnEffectSprite(EffectSpriteAnimationBehaviour behaviour, Vector3 position, bool attachToSource, bool attachToTarget, bool targetAll, int targetIndex = 0)
		{
			// add a small notch so that the animation is hidden behind the unit sprite
			Vector3 spawnPosition = position + new Vector3(0, 0, -0.001f);

			// apply position variance
			Vector3 variancePosition = new Vector3(
				Random.Range(-Mathf.Abs(behaviour.variance.x), Mathf.Abs(behaviour.variance.x)),
				Random.Range(-Mathf.Abs(behaviour.variance.y), Mathf.Abs(behaviour.variance.y)),
				Random.Range(-Mathf.Abs(behaviour.variance.z), Mathf.Abs(behaviour.variance.z)));

			// Offset and variance are added after the -0.001 z notch, so a nonzero offset.z or
			// variance.z changes that depth. Mathf.Abs makes a negative variance act like its
			// positive value: variance.x 0.5 shifts x uniformly within [-0.5, 0.5].
			spawnPosition = spawnPosition + behaviour.offset + variancePosition;

			// create the effect sprite
			behaviour.effectSprites.Add(powerAnimation.CreateEffectSprite(spawnPosition, behaviour.spawnScale, behaviour.spawnRotation, behaviour.flipHorizontal, behaviour.renderMode, attachToSource, attachToTarget, targetIndex));
			// Keeps the randomized spawn point so Lerp movement begins exactly where the sprite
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
				case EffectSpriteAnimationBehaviour.MovementType.MoveToSource:
					movementPosition = powerAnimation.GetTimelineUnitPosition(behaviour.toCenter, false);
					movementPosition += behaviour.vector;
					break;
				case EffectSpriteAnimationBehaviour.MovementType.MoveToTarget:
					// With TargetAll each sprite heads to its own target's point plus vector.
					// Otherwise every sprite heads to the averaged target position.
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
				case EffectSpriteAnimationBehaviour.MovementType.MoveToVector:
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
		/// Moves all EffectSprites towards a given movement type.
		/// </summary>
		/// <param name="behaviour">The behaviour instance of this clip.</param>
		/// <param name="factor">The time interpolation.</param>
		private void MoveEffectSprites(EffectSpriteAnimationBehaviour behaviour, float factor)
		{
			for (int i = 0, iLen = behaviour.effectSprites.Count; i < iLen; i++)
			{
				// the movement type requires the sprite to move back towards the source's center
				if (behaviour.movementType == EffectSpriteAnimationBehaviour.MovementType.MoveToMovingSource)
				{
					// get the transform
					Transform spriteTransform = behaviour.effectSprites[i].transform;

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
					// easing 0.5 and deltaTime 0.02 move 0.02 units, and with linear easing
					// nothing moves at factor 0.
					Vector3 vector = (movingPosition - spriteTransform.position);

					// apply vector
					spriteTransform.position += (vector * behaviour.easing.Evaluate(factor)) * Time.deltaTime;

					// This mode moves the transform directly, bypassing the stored start and end
					// positions and MoveEffectSprite.
					continue;
				}

				// vector
				Vector3 startPosition = behaviour.startPositions[i];
				Vector3 endPosition = behaviour.endPositions[i];
				// Easing shapes only the path position. The arc below uses the raw factor, so
				// easing does not shift its peak.
				Vector3 lerpVector = Vector3.Lerp(startPosition, endPosition, behaviour.easing.Evaluate(factor));
				// Arc weight is 1 - 4(f - 0.5)²: 0 at f = 0 and f = 1, and 1 at f = 0.5. At f =
				// 0.25 it is 0.75, so the offset is 0.75 × jumpHeight.
				Vector3 jumpVector = Vector3.Lerp(Vector3.zero, Vector3.up * behaviour.jumpHeight, Mathf.Pow(factor - 0.5f, 2) * -4f + 1);

				powerAnimation.MoveEffectSprite(behaviour.effectSprites[i], lerpVector + jumpVector);
			}
		}
	}
}
