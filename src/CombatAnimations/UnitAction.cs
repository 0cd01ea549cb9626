/*
 * Applies a one-shot visibility or removal action to units when a timeline clip starts.
 * OnClipStarted picks the source unit or every current target from the power animation, and
 * PerformUnitAction applies the chosen action to each. Updates and finishes do nothing, so the
 * effect happens once per clip start and stays in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackClipType(typeof(UnitAction))]
    [TrackColor(0f, 0.25f, 0.66f)]
    public class UnitActionTrack : CombatAnimationTrack<UnitActionTrackBehaviour, UnitActionBehaviour>
    {

    }

    [Serializable]
    public class UnitActionBehaviour : CombatAnimationClipBehaviour
    {
        public enum Action
        {
            RemovePermanently,
            Hide,
            Show
        }

        public enum Context
        {
            Source,
            Target
        }

        public Action action;
        /// <summary>
        /// Defaults to acting on the targets.
        /// </summary>
        public Context context = Context.Target;
    }


    public class UnitAction : CombatAnimationClip<UnitActionBehaviour>
    {
    }

    public class UnitActionTrackBehaviour : CombatAnimationTrackBehaviour<UnitActionBehaviour>
    {
        protected override void OnClipStarted(ScriptPlayable<UnitActionBehaviour> clip, UnitActionBehaviour behaviour)
        {
            switch (behaviour.context)
            {
                case UnitActionBehaviour.Context.Source:
                    PerformUnitAction(powerAnimation.GetTimelintUnitActor(), behaviour.action);
                    break;
                case UnitActionBehaviour.Context.Target:

                    // Every target actor returned gets the same action, and an empty collection
                    // means nothing is done.
                    foreach (Graphics.UnitActor unitActor in powerAnimation.GetTimelineTargetUnitActors())
                    {
                        PerformUnitAction(unitActor, behaviour.action);
                    }
                    break;
            }
        }

        protected override void OnClipUpdate(ScriptPlayable<UnitActionBehaviour> clip, UnitActionBehaviour behaviour)
        {
        }

        protected override void OnClipFinished(ScriptPlayable<UnitActionBehaviour> clip, UnitActionBehaviour behaviour)
        {
        }

        /// <summary>
        /// RemovePermanently calls Remove, while Hide and Show only set Visible, so a later Show
        /// clip reverses a Hide.
        /// </summary>
        private void PerformUnitAction(Graphics.UnitActor unitActor, UnitActionBehaviour.Action action)
        {
            switch (action)
            {
                case UnitActionBehaviour.Action.RemovePermanently:
                    unitActor.Remove();
                    break;
                case UnitActionBehaviour.Action.Hide:
                    unitActor.Visible = false;
                    break;
                case UnitActionBehaviour.Action.Show:
                    unitActor.Visible = true;
                    break;
            }
        }
    }
}
