/*
 * Declares the actor trigger Timeline track and clip, both bound to MapCinematicData, plus the
 * per-clip settings that ActorTriggerTrackBehaviour reads: which task actor gets which task state,
 * and whether to show, hide, reveal or move the adversary actor along a promotion path.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    [TrackColor(0, 255 / 255f, 255 / 255f)]
    [TrackBindingType(typeof(Peltetix.SRRW.UI.MapCinematicData))]
    [TrackClipType(typeof(ActorTrigger))]
    public class ActorTriggerTrack : MapCinematicTrack<ActorTriggerTrackBehaviour, ActorTriggerBehaviour>
    {

    }
    public class ActorTrigger : MapCinematicClip<ActorTriggerBehaviour>
    {
    }
    [System.Serializable]
    public class ActorTriggerBehaviour : Peltetix.SRRW.MapCinematics.MapCinematicClipBehaviour
    {
        #region Properties
        /// <summary>
        /// Filled when a promotion clip starts and reused by that clip's later update and finish
        /// calls.
        /// </summary>
        public List<Vector3> PromotePath { get; set; }
        #endregion

        #region Fields
        [Header("Task State")]
        public bool changeTaskState = false;

        public enum TaskActor
        {
            SourceTask,
            TargetTask,
            TaskList,
            SpecificTask,
            ClosestTaskWithTags,
            TargetAllTasks,
        }
        public TaskActor taskActor;

        /// <summary>
        /// Read only for TaskList; an index outside taskActorList, or one pointing at a null entry,
        /// changes no task.
        /// </summary>
        public int taskListIndex;

        public string specificTaskID = null;

        public string taskTags = null;

        public Peltetix.SRRW.Engine.Map.MapTask.TaskState taskState;

        [Header("Adversary Hierarchy")]
        public bool showAdversary = false;

        public bool hideAdversary = false;

        public bool revealAdversary = false;

        [Space]
        public bool promoteAdversary = false;

        /// <summary>
        /// Maps normalized clip time to progress along PromotePath; the default straight line gives
        /// constant speed.
        /// </summary>
        public AnimationCurve promoteEasing = AnimationCurve.Linear(0, 0, 1f, 1f);
        #endregion
    }
}
