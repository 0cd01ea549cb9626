/*
 * Applies an actor trigger clip to the bound cinematic data. On clip start it can set one task
 * actor, or every actor in targetAllTasks, to the configured task state, then show, hide, reveal
 * or start moving the adversary actor. The promotion path computed at start is stored on the
 * behaviour, followed by update, pinned at its end by finish and undone by reset. Every adversary
 * step is skipped when adversaryActor is null, and promotion also needs both hierarchy ranks.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.MapCinematics
{
    public class ActorTriggerTrackBehaviour :
        Peltetix.SRRW.MapCinematics.MapCinematicTrackBehaviour<ActorTriggerBehaviour>
    {
        #region MapCinematicTrackBehaviour

        protected override void OnClipStarted(
            ScriptPlayable<ActorTriggerBehaviour> clip, ActorTriggerBehaviour behaviour)
        {
            if (behaviour.changeTaskState)
            {
                // Stays null when the chosen source finds nothing, so the shared state change
                // below is skipped rather than failing.
                Peltetix.SRRW.Graphics.TaskMapActor taskActor = null;
                switch (behaviour.taskActor)
                {
                    case ActorTriggerBehaviour.TaskActor.SourceTask:
                        taskActor = cinematicData.sourceTaskActor;
                        break;
                    case ActorTriggerBehaviour.TaskActor.TargetTask:
                        taskActor = cinematicData.targetTaskActor;
                        break;
                    case ActorTriggerBehaviour.TaskActor.TaskList:
                        // Checks both bounds and null entries, so a stale index in the clip leaves
                        // every task unchanged.
                        if (behaviour.taskListIndex >= 0 && 
                            behaviour.taskListIndex < cinematicData.taskActorList.Count &&
                            cinematicData.taskActorList[behaviour.taskListIndex] != null)
                        {
                            taskActor = cinematicData.taskActorList[behaviour.taskListIndex];
                        }
                        break;
                    case ActorTriggerBehaviour.TaskActor.SpecificTask:
                        // An empty ID skips the map search; a task the current map does not
                        // contain also leaves taskActor null.
                        if (!string.IsNullOrEmpty(behaviour.specificTaskID))
                        {
                            // This is a bit clunky since there is no direct task -> actor mapping
                            // right now; try to find the task
                            var specificTask = cinematicData.cinematicsController
                                .MapController.CurrentMap.FindTask(behaviour.specificTaskID);
                            if (specificTask != null)
                            {
                                taskActor = cinematicData.cinematicsController
                                    .MapController.GetTaskActor(specificTask);
                            }
                        }
                        break;
                    case ActorTriggerBehaviour.TaskActor.ClosestTaskWithTags:
                        // Directly try and find closest task where tags match
                        taskActor = cinematicData.cinematicsController
                                    .MapController.GetClosestTaskToPlayerWithTags(behaviour.taskTags);
                        break;
                    case ActorTriggerBehaviour.TaskActor.TargetAllTasks:
                        // Handles its actors here and leaves taskActor null, so the single-actor
                        // block below does nothing for this case.
                        if (cinematicData.targetAllTasks is not null)
                        {
                            foreach (var ta in cinematicData.targetAllTasks)
                            {
                                ta.ChangeState(behaviour.taskState);
                                ta.EndForcedAnimation();
                            }
                        }
                        break;
                }
                // The state change is followed by ending any forced animation, in the same order
                // as the TargetAllTasks loop.
                if (taskActor != null)
                {
                    taskActor.ChangeState(behaviour.taskState);
                    taskActor.EndForcedAnimation();
                }
            }
            if (cinematicData.adversaryActor != null)
            {
                if (behaviour.showAdversary)
                {
                    cinematicData.adversaryActor.gameObject.SetActive(true);
                }
                // Runs after the show step, so a clip with both flags set ends with the adversary
                // hidden.
                if (behaviour.hideAdversary)
                {
                    cinematicData.adversaryActor.gameObject.SetActive(false);
                }
                if (behaviour.revealAdversary)
                {
                    cinematicData.adversaryActor.RevealAdversary();
                }
                
                // The path runs from the main rank to the other rank and replaces any path stored
                // by an earlier start of this clip.
                if (behaviour.promoteAdversary && cinematicData.mainHierarchyRank != null &&
                    cinematicData.otherHierarchyRank != null)
                {
                    // Initialize a path, start at main 
                    behaviour.PromotePath = cinematicData.cinematicsController.MapController.CurrentMapComposition
                        .SimpleCalculatePathFromTaskToTask(
                        cinematicData.mainHierarchyRank,
                        cinematicData.otherHierarchyRank);
                    
                    // Places the actor at the path start at once, so it does not first appear at
                    // its previous position.
                    cinematicData.adversaryActor.LerpAlongPath(behaviour.PromotePath, 0f);
                }
            }
        }

        protected override void OnClipUpdate(ScriptPlayable<ActorTriggerBehaviour> clip, ActorTriggerBehaviour behaviour)
        {
            if (cinematicData.adversaryActor != null)
            {
                // Promotion path
                if (behaviour.promoteAdversary && cinematicData.mainHierarchyRank != null &&
                    cinematicData.otherHierarchyRank != null)
                {
                    // Normalized clip time, then eased: 1.5 s into a 3 s clip gives 0.5, and the
                    // default linear curve turns that into 0.5 progress along the path.
                    var factor = (float)(clip.GetTime() / clip.GetDuration());
                    var resolveFactor = behaviour.promoteEasing.Evaluate(factor);
                    cinematicData.adversaryActor.LerpAlongPath(behaviour.PromotePath, resolveFactor);
                }
            }
        }

        /// <summary>
        /// Pins the actor at the path end, so it ends exactly on the other rank whatever factor the
        /// last update used.
        /// </summary>
        protected override void OnClipFinished(ScriptPlayable<ActorTriggerBehaviour> clip, ActorTriggerBehaviour behaviour)
        {
            if (cinematicData.adversaryActor != null)
            {
                // Set Lerp factor to 1
                if (behaviour.promoteAdversary && cinematicData.mainHierarchyRank != null &&
                    cinematicData.otherHierarchyRank != null)
                {
                    cinematicData.adversaryActor.LerpAlongPath(behaviour.PromotePath, 1f);
                }
            }
        }

        protected override void OnClipReset(ScriptPlayable<ActorTriggerBehaviour> clip, ActorTriggerBehaviour behaviour)
        {
            // Set Lerp factor to 0
            if (cinematicData.adversaryActor != null)
            {
                if (behaviour.promoteAdversary && cinematicData.mainHierarchyRank != null && 
                    cinematicData.otherHierarchyRank != null)
                {
                    // Clears the path and snaps the actor back onto the main rank's position,
                    // undoing the promotion move.
                    cinematicData.adversaryActor.LerpAlongPath(null, 0f);
                    cinematicData.adversaryActor.Position = cinematicData.mainHierarchyRank.transform.position;
                }
            }
        }
        #endregion
    }
}
