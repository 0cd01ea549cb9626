/*
 * Base state for every map-cinematic clip behaviour, plus the Position rule that clips use to
 * place things on the map. The track base assigns cinematicData and updates the started, finished,
 * lastUpdateTime and lastFrameTime fields each frame to decide which hook to call.
 * Position.CalculatePosition builds a world point from an anchor type, a scaled offset and a
 * camera-based height term, and falls back to the given origin when the anchor is missing.
 */
using System;
using UnityEngine;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using UnityEngine.Playables;

namespace Peltetix.SRRW.MapCinematics
{
    public abstract class MapCinematicClipBehaviour : PlayableBehaviour
    {
        [Serializable]
        public struct Position
        {
            public enum Type
            {
                Relative,
                Absolute,
                Player,
                SourceTask,
                TargetTask,
                TaskMidpoint,
                TargetEnemySquad,
                Adversary,
                MainHierarchyRank,
                OtherHierarchyRank,
                ClosestTaskWithTags
            }

            public Type type;
            [UnityEngine.Serialization.FormerlySerializedAs("xy")]
            public Vector3 xyz;
            public float heightFactor;
            public string taskTags;

            public Vector3 CalculatePosition(MapCinematicClipBehaviour behaviour, Vector3 origin)
            {
                // The y part is camera z × tan(90° − camera pitch) and the z part is camera z,
                // both scaled by heightFactor. E.g. camera z −10 at a pitch of 45° gives (0, −10,
                // −10), and a heightFactor of 0.5 makes it (0, −5, −5).
                Vector3 heightOffset = new Vector3(0, MapHeightController.cameraTransform.position.z * Mathf.Tan(Mathf.Deg2Rad * (90-MapHeightController.cameraTransform.rotation.eulerAngles.x)), MapHeightController.cameraTransform.position.z) * heightFactor;
                // Only xyz is multiplied by PhysicsScale; the height term is added afterwards
                // unscaled.
                Vector3 finalPos = xyz * behaviour.cinematicData.cinematicsController.MapScaler.PhysicsScale + heightOffset;
                switch (type)
                {
                    case Type.Absolute:
                        return finalPos;
                    case Type.Player:
                        return behaviour.cinematicData.cinematicsController.PlayerActor.Position + finalPos;
                    case Type.SourceTask:
                        if (behaviour.cinematicData.sourceTaskActor != null)
                        {
                            return behaviour.cinematicData.sourceTaskActor.Position + finalPos;
                        }
                        return origin + finalPos;
                    case Type.TargetTask:
                        if (behaviour.cinematicData.targetTaskActor != null)
                        {
                            return behaviour.cinematicData.targetTaskActor.Position + finalPos;
                        }
                        return origin + finalPos;
                    case Type.TaskMidpoint:
                        if (behaviour.cinematicData.sourceTaskActor != null)
                        {
                            if (behaviour.cinematicData.targetTaskActor != null)
                            {
                                // With both task actors present the anchor is their average, e.g.
                                // (0,0,0) and (10,0,4) give (5,0,2). With only one present, that
                                // one is used; with neither, origin is used.
                                return behaviour.cinematicData.sourceTaskActor.Position * 0.5f + behaviour.cinematicData.targetTaskActor.Position * 0.5f + finalPos;
                            }
                            return behaviour.cinematicData.sourceTaskActor.Position + finalPos;
                        }
                        else if (behaviour.cinematicData.targetTaskActor != null)
                        {
                            return behaviour.cinematicData.targetTaskActor.Position + finalPos;
                        }
                        return origin + finalPos;
                    case Type.TargetEnemySquad:
                        if (behaviour.cinematicData.targetEnemySquadActor != null)
                        {
                            return behaviour.cinematicData.targetEnemySquadActor.Position + finalPos;
                        }
                        return origin + finalPos;
                    case Type.Adversary:
                        // This case and the two hierarchy-rank cases read their object without a
                        // null check, so the cinematic data must have it set whenever these types
                        // are used.
                        return behaviour.cinematicData.adversaryActor.Position + finalPos;
                    case Type.MainHierarchyRank:
                        return behaviour.cinematicData.mainHierarchyRank.transform.position + finalPos;
                    case Type.OtherHierarchyRank:
                        return behaviour.cinematicData.otherHierarchyRank.transform.position + finalPos;
                    case Type.ClosestTaskWithTags:
                        TaskMapActor closestTask = behaviour.cinematicData.cinematicsController.MapController.GetClosestTaskToPlayerWithTags(taskTags);
                        if (closestTask != null)
                        {
                            return closestTask.Position + finalPos;
                        }
                        return origin + finalPos;
                    // Relative has no case of its own and lands here, offsetting from origin.
                    default:
                        return origin + finalPos;
                }
            }
        }

        /// <summary>
        /// The track reassigns this on every frame before it calls any hook.
        /// </summary>
        public MapCinematicData cinematicData { get; set; }
        /// <summary>
        /// started is set when the track first sees the clip with positive weight and is cleared on
        /// reset. finished is set once the clip has ended and is cleared whenever the clip is
        /// active again.
        /// </summary>
        public bool started { get; set; }
        public bool finished { get; set; }
        /// <summary>
        /// These hold the root time of the last active frame and of the last processed frame. The
        /// track compares them with the current root time to tell a normal end from a rewind.
        /// </summary>
        public double lastUpdateTime { get; set; }
        public double lastFrameTime { get; set; }
    }
}
