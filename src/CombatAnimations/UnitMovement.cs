/*
 * Moves the source unit or the target units along a planned path over a timeline clip. Initialize
 * fills the behaviour's start and end position lists once, guarded by initialized. OnClipUpdate
 * then interpolates each unit between its pair with the easing curve and adds a parabolic jump.
 * Finishing places units at the eased end point and resetting places them back at the start; both
 * clear initialized, so the next play plans the path again from wherever the units are then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackClipType(typeof(UnitMovement))]
    [TrackColor(0f, 1f, 1f)]
    public class UnitMovementTrack : CombatAnimationTrack<UnitMovementTrackBehaviour, UnitMovementBehaviour>
    {

    }

    [Serializable]
    public class UnitMovementBehaviour : CombatAnimationClipBehaviour
    {
        public enum MovementType
        {
            MoveToTarget,
            MoveToVector,
            ReturnToPosition,
            MoveToSource
        }

        public enum Context
        {
            Source,
            Target
        }

        public Context context;
        public MovementType movementType;
        /// <summary>
        /// Depending on movementType, this is either an offset added to a computed destination
        /// (MoveToTarget, MoveToSource) or the destination itself (MoveToVector).
        /// </summary>
        public Vector3 vector;
        /// <summary>
        /// Passed to the power animation's position queries when computing destinations; start
        /// positions ignore it.
        /// </summary>
        public bool toCenter;
        /// <summary>
        /// Height reached along +y at the middle of the clip.
        /// </summary>
        public float jumpHeight;

        /// <summary>
        /// Set once Initialize has filled the lists, and cleared by finish and reset.
        /// </summary>
        public bool initialized { get; set; }
        /// <summary>
        /// For targets, these lists are indexed like targetUnitActors; for the source, each holds a
        /// single entry at index 0.
        /// </summary>
        public List<Vector3> startPositions { get; set; } = new List<Vector3>();
        public List<Vector3> endPositions { get; set; } = new List<Vector3>();

        /// <summary>
        /// Maps clip progress to an interpolation amount; the default passes progress through
        /// unchanged.
        /// </summary>
        public AnimationCurve easing = AnimationCurve.Linear(0, 0, 1, 1);

        public List<Graphics.UnitActor> targetUnitActors { get; set; } = new List<Graphics.UnitActor>();

        public void ClearAll()
        {
            targetUnitActors.Clear();
            startPositions.Clear();
            endPositions.Clear();
        }
    }

    public class UnitMovement : CombatAnimationClip<UnitMovementBehaviour>
    {

    }

    public class UnitMovementTrackBehaviour : CombatAnimationTrackBehaviour<UnitMovementBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<UnitMovementBehaviour> clip, UnitMovementBehaviour behaviour)
        {
            Initialize(behaviour);
        }

        protected override void OnClipFinished(ScriptPlayable<UnitMovementBehaviour> clip, UnitMovementBehaviour behaviour)
        {
            switch (behaviour.context)
            {
                case UnitMovementBehaviour.Context.Source:

                    // Source always has one position to deal with, so just do it manually
                    if (behaviour.endPositions.Count > 0 && behaviour.startPositions.Count > 0)
                    {
                        // Uses the eased end without any jump term. The Count checks make a finish
                        // that arrives before any Initialize do nothing.
                        powerAnimation.MoveTimelineUnitTo(Vector3.Lerp(
                            behaviour.startPositions[0],
                            behaviour.endPositions[0],
                            behaviour.easing.Evaluate(1)));
                    }

                    break;
                case UnitMovementBehaviour.Context.Target:

                    // Lerp all at a factor of 1.
                    powerAnimation.MoveTargetsTo(behaviour.targetUnitActors, behaviour.startPositions, behaviour.endPositions, behaviour.easing, 1);

                    break;
            }

            // The next start or update then recomputes start and end points from the units'
            // positions at that time.
            behaviour.initialized = false;
        }

        protected override void OnClipUpdate(ScriptPlayable<UnitMovementBehaviour> clip, UnitMovementBehaviour behaviour)
        {
            // Returns at once when already initialized, so the call per frame only does work on
            // the first update, including updates that come without a start.
            Initialize(behaviour);

            switch (behaviour.context)
            {
                case UnitMovementBehaviour.Context.Source:

                    float time = (float)clip.GetTime();
                    float length = (float)clip.GetDuration();
                    // For example, 0.3 s into a 1.2 s clip gives 0.25.
                    float factor = time / length;

                    Vector3 lerp = Vector3.Lerp(behaviour.startPositions[0], behaviour.endPositions[0], behaviour.easing.Evaluate(factor));
                    // Arc height: -4(f - 0.5)^2 + 1 is 0 at f 0 and 1 and is 1 at f 0.5. At f 0.25
                    // it gives 0.75, so a jumpHeight of 2 lifts the unit 1.5; Lerp clamps t, so
                    // the lift never goes below zero.
                    Vector3 jump = Vector3.Lerp(Vector3.zero, Vector3.up * behaviour.jumpHeight, Mathf.Pow(factor - 0.5f, 2) * -4 + 1);

                    powerAnimation.MoveTimelineUnitTo(lerp + jump);

                    break;
                case UnitMovementBehaviour.Context.Target:

                    float time2 = (float)clip.GetTime();
                    float length2 = (float)clip.GetDuration();
                    float factor2 = time2 / length2;

                    // Initialize gives startPositions and endPositions one entry per actor, in the
                    // same order.
                    for (int i = 0, l = behaviour.targetUnitActors.Count; i < l; ++i)
                    {
                        Vector3 lerp2 = Vector3.Lerp(behaviour.startPositions[i], behaviour.endPositions[i], behaviour.easing.Evaluate(factor2));
                        Vector3 jump2 = Vector3.Lerp(Vector3.zero, Vector3.up * behaviour.jumpHeight, Mathf.Pow(factor2 - 0.5f, 2) * -4 + 1);

                        powerAnimation.MoveTargetTo(behaviour.targetUnitActors[i], lerp2 + jump2);
                    }

                    break;
            }

        }

        protected override void OnClipReset(ScriptPlayable<UnitMovementBehaviour> clip, UnitMovementBehaviour behaviour)
        {
            switch (behaviour.context)
            {
                case UnitMovementBehaviour.Context.Source:

                    // Put the Source back at the start of the movement.
                    if (behaviour.endPositions.Count > 0 && behaviour.startPositions.Count > 0)
                    {
                        powerAnimation.MoveTimelineUnitTo(Vector3.Lerp(
                            behaviour.startPositions[0],
                            behaviour.endPositions[0],
                            behaviour.easing.Evaluate(0)));
                    }

                    break;
                case UnitMovementBehaviour.Context.Target:

                    // Lerp all at a factor of 0.
                    powerAnimation.MoveTargetsTo(behaviour.targetUnitActors, behaviour.startPositions, behaviour.endPositions, behaviour.easing, 0);

                    break;
            }

            behaviour.initialized = false;
        }

        /// <summary>
        /// Plans the movement once per play. It clears the lists, records where each moving unit
        /// starts, then derives one end point per start from movementType. End points are appended
        /// in actor order, so all three lists share indices.
        /// </summary>
        private void Initialize(UnitMovementBehaviour behaviour)
        {
            if (behaviour.initialized)
            {
                return;
            }

            behaviour.ClearAll();

            // Obtain start points.
            switch (behaviour.context)
            {
                case UnitMovementBehaviour.Context.Source:
                    behaviour.startPositions.Add(powerAnimation.GetTimelineUnitPosition(false, false));
                    break;
                case UnitMovementBehaviour.Context.Target:

                    // The actor list is kept as returned, so its order sets the order of every
                    // position list; a null return leaves no start positions.
                    behaviour.targetUnitActors = powerAnimation.GetTimelineTargetUnitActors();

                    if (behaviour.targetUnitActors != null)
                    {
                        foreach (Graphics.UnitActor unitActor in behaviour.targetUnitActors)
                        {
                            // Target starts are local positions relative to each actor's parent,
                            // which is why the MoveToSource destination for targets is converted
                            // into parent space.
                            behaviour.startPositions.Add(unitActor.CachedTransform.localPosition);
                        }
                    }
                    break;
            }

            // Calculate positions.
            switch (behaviour.movementType)
            {
                case UnitMovementBehaviour.MovementType.MoveToTarget:

                    if (behaviour.context == UnitMovementBehaviour.Context.Source)
                    {
                        Vector3 targetPosition = Vector3.zero;
                        IList<Vector3> targetPositions = powerAnimation.GetTimelineTargetPosition(behaviour.toCenter);

                        for (int i = 0, l = targetPositions.Count; i < l; i++)
                        {
                            targetPosition += targetPositions[i];
                        }

                        // Averages the target positions, e.g. targets at (0,0,0) and (4,2,0) with
                        // vector (-1,0,0) give (1,1,0) before the z nudge.
                        targetPosition /= targetPositions.Count;

                        targetPosition += behaviour.vector; // Optional
                        targetPosition += new Vector3(0, 0, -0.001f); // Don't clip with targets, move back slightly.

                        behaviour.endPositions.Add(targetPosition);
                    }
                    else if (behaviour.context == UnitMovementBehaviour.Context.Target)
                    {
                        // Targets stay where they are.
                        behaviour.endPositions.AddRange(behaviour.startPositions);
                    }

                    break;
                case UnitMovementBehaviour.MovementType.MoveToSource:

                    if (behaviour.context == UnitMovementBehaviour.Context.Source)
                    {
                        // MoveToSource for the Source. Just move it to where it started.
                        behaviour.endPositions.Add(behaviour.startPositions[0]);
                    }
                    else if (behaviour.context == UnitMovementBehaviour.Context.Target)
                    {
                        // MoveToSource for Multiple Targets.
                        Vector3 targetPosition = powerAnimation.GetTimelineUnitPosition(behaviour.toCenter, true);

                        // Each target gets its own end point, because each may sit under a
                        // different parent.
                        foreach (Graphics.UnitActor unitActor in behaviour.targetUnitActors)
                        {
                            // Converts the source's world position into the actor's parent space,
                            // matching the local start positions. An actor with no parent uses the
                            // world position directly.
                            Vector3 targetLocalPosition = unitActor.CachedTransform.parent != null ? unitActor.CachedTransform.parent.InverseTransformPoint(targetPosition) : targetPosition;

                            targetLocalPosition += behaviour.vector;
                            targetLocalPosition += new Vector3(0, 0, -0.001f);

                            behaviour.endPositions.Add(targetLocalPosition);
                        }
                    }
                    break;
                case UnitMovementBehaviour.MovementType.MoveToVector:

                    if (behaviour.context == UnitMovementBehaviour.Context.Source)
                    {
                        // MoveToVector for just the Source.
                        behaviour.endPositions.Add(behaviour.vector);
                    }
                    else if (behaviour.context == UnitMovementBehaviour.Context.Target)
                    {
                        // MoveToVector for Multiple Targets.
                        foreach (Graphics.UnitActor unitActor in behaviour.targetUnitActors)
                        {
                            // Every target gets the same end point, vector, taken in its own local
                            // space.
                            behaviour.endPositions.Add(behaviour.vector);
                        }
                    }
                    break;
                case UnitMovementBehaviour.MovementType.ReturnToPosition:

                    if (behaviour.context == UnitMovementBehaviour.Context.Source)
                    {
                        // Move back to base position.
                        behaviour.endPositions.Add(Vector3.zero);
                    }
                    else if (behaviour.context == UnitMovementBehaviour.Context.Target)
                    {
                        foreach (Graphics.UnitActor unitActor in behaviour.targetUnitActors)
                        {
                            // Zero in local space, so each target returns to its parent's origin.
                            behaviour.endPositions.Add(Vector3.zero);
                        }
                    }
                    break;
            }

            behaviour.initialized = true;
        }
    }
}
