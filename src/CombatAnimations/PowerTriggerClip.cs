/*
 * Defines the power-trigger clip, its flags and its timeline track. Each flag asks
 * PowerTriggerTrackBehaviour to signal one combat event to powerAnimation when the clip starts.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.CombatAnimations
{
    public class PowerTrigger : CombatAnimationClip<PowerTriggerBehaviour> { }

    [System.Serializable]
	public class PowerTriggerBehaviour : CombatAnimationClipBehaviour
	{
        [SerializeField] public bool hit = false;
        /// <summary>
        /// Only takes effect when hit is false, because the track behaviour checks hit first.
        /// </summary>
        [SerializeField] public bool hitAnimationOnly = false;
        /// <summary>
        /// Used for the Hit trigger at clip start and the PostHit trigger at clip end.
        /// </summary>
        [SerializeField] public SRRW.UI.CombatController.PowerTriggerHitType hitType = SRRW.UI.CombatController.PowerTriggerHitType.Back;
        
        [Space(8)]
        [SerializeField] public bool movement = false;

        [SerializeField] public bool summon = false;
        [SerializeField] public bool retreat = false;
        [SerializeField] public bool captureHero = false;
    }

    [TrackClipType(typeof(PowerTrigger))]
    [TrackBindingType(typeof(UI.WorldController.PowerAnimationData))]
    [TrackColor(0, 0, 1)]
    public class PowerTriggerTrack : CombatAnimationTrack<PowerTriggerTrackBehaviour, PowerTriggerBehaviour>
    {
    }
}
