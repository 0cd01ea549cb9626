using static Peltetix.SRRW.Engine.Combat;


using DG.Tweening;

using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Objects on the combat timeline that have an associated CombatTime, and can change
    /// where on the timeline their CombatTimes fall by modifying the target position.
    /// </summary>
    public class CombatTimelineObject : AnimatingPanel
    {
        /// <summary>
        /// Chooses what the TargetPosition setter does with a new value: jump there at once or
        /// start a tween towards it.
        /// </summary>
        public enum TargetingMode
        {
            SnapToTargetPosition,
            AnimateToTargetPosition
        }

        /// <summary>
        /// Defaults to animating, so every TargetPosition assignment starts a tween unless a caller
        /// switches the mode first.
        /// </summary>
        public TargetingMode CurrentTargetingMode { get; set; } = TargetingMode.AnimateToTargetPosition;

        /// <summary>
        /// CombatTime associated with this object.
        /// </summary>
        protected CombatTime combatTime;
        public CombatTime CombatTime => combatTime;
        public CombatTime RescheduledCombatTime { get; set; }

        /// <summary>
        /// Time it takesfor this object to get to it's origin, set to 0.1f
        /// for quick snapping since it'll always be moving as new events are added.
        /// </summary>
        [Header("Animating To Target")]
        public float timeToTarget = 0.1f;
        public int TimelineIndex { get; set; }

        public int SiblingIndex
        {
            get => Transform.GetSiblingIndex();
            set
            {
                // Negative values are ignored, so passing -1 leaves the sibling order as it is.
                if (value >= 0)
                    Transform.SetSiblingIndex(value);
            }
        }

        /// <summary>
        /// Ease type for the position animations, Linear prevents speed from changing.
        /// </summary>
        public Ease easeType = Ease.Linear;

        public Vector3 Position => Transform.position;

        /// <summary>
        /// Positon this object should animate to, can be used as a static way
        /// of modifying CombatTimes and their apparent position.
        /// When changed begins animating the object to the new target position.
        /// </summary>
        protected Vector3 targetPosition;

        public Vector3 TargetPosition
        {
            get => targetPosition;
            set
            {
                // The value is stored before the mode is checked, so TargetPosition reads back the
                // latest target in either mode.
                targetPosition = value;
                switch (CurrentTargetingMode)
                {
                    case TargetingMode.SnapToTargetPosition:
                        Transform.position = targetPosition;
                        break;

                    case TargetingMode.AnimateToTargetPosition:
                        AnimateToTarget();
                        break;
                }
            }
        }

        float startingTimeToTarget;
        Ease startingEaseType;

        /// <summary>
        /// Captures the inspector values before base initialisation so that RevertToStartingValues
        /// has something to restore to.
        /// </summary>
        protected override void Init()
        {
            startingTimeToTarget = timeToTarget;
            startingEaseType = easeType;

            base.Init();
        }

        public void SetAsFirstSibling()
        {
            Transform.SetAsFirstSibling();
        }

        public void SetAsLastSibling()
        {
            Transform.SetAsLastSibling();
        }

        /// <summary>
        /// Moves the transform only: targetPosition keeps its old value and no tween is started or
        /// killed.
        /// </summary>
        public void SetTargetInstantly(Vector3 target)
        {
            Transform.position = target;
        }

        public void RevertToStartingValues()
        {
            // Runs Init first so the starting values are captured before they are copied back.
            if (!isInitialized)
            {
                Init();
            }

            timeToTarget = startingTimeToTarget;
            easeType = startingEaseType;
        }

        /// <summary>
        /// Sets the transform's position to move to the target position set in targetPosition,
        /// using settings like timeToTarget and easeType that should be set before calling.
        /// </summary>
        protected virtual void AnimateToTarget()
        {
            // Kills any running tween first so that repeated target changes don't leave several
            // tweens driving the position at once.
            Transform.DOKill();
            Transform.DOMove(targetPosition, timeToTarget).SetEase(easeType);
        }
    }
}
