/*
 * Turns power-trigger clips into combat events. At clip start each enabled flag sends its trigger
 * to powerAnimation. Hit excludes hitAnimationOnly, while the other flags are independent and fire
 * in the order shown. At clip end a hit clip also sends PostHit. Updates do nothing.
 */
using UnityEngine.Playables;

namespace Peltetix.SRRW.CombatAnimations
{
    public class PowerTriggerTrackBehaviour : CombatAnimationTrackBehaviour<PowerTriggerBehaviour> 
    {
        protected override void OnClipStarted(ScriptPlayable<PowerTriggerBehaviour> clip, PowerTriggerBehaviour behaviour)
        {
            if (behaviour.hit)
            {
                // Hit takes precedence over hitAnimationOnly; if both are set, only the full power
                // result is triggered.
                powerAnimation.TriggerPowerResult(UI.CombatController.PowerTriggerType.Hit, behaviour.hitType);
            }
            else if (behaviour.hitAnimationOnly)
            {
                powerAnimation.TriggerHitAnimationsOnly(behaviour.hitType);
            }

            if (behaviour.movement)
            {
                // Non-hit results always pass the Back hit type.
                powerAnimation.TriggerPowerResult(UI.CombatController.PowerTriggerType.Move, SRRW.UI.CombatController.PowerTriggerHitType.Back);
            }

            if (behaviour.summon)
            {
                powerAnimation.TriggerPowerResult(UI.CombatController.PowerTriggerType.Summon, SRRW.UI.CombatController.PowerTriggerHitType.Back);
            }

            if (behaviour.retreat)
            {
                powerAnimation.TriggerPowerResult(UI.CombatController.PowerTriggerType.Retreat, SRRW.UI.CombatController.PowerTriggerHitType.Back);
            }

            if (behaviour.captureHero)
            {
                powerAnimation.TriggerPowerResult(UI.CombatController.PowerTriggerType.CaptureHero, SRRW.UI.CombatController.PowerTriggerHitType.Back);
            }
        }

        protected override void OnClipFinished(ScriptPlayable<PowerTriggerBehaviour> clip, PowerTriggerBehaviour behaviour)
        {
            if (behaviour.hit)
            {
                // PostHit is sent only for clips that sent Hit at start, and it reuses the same
                // hitType.
                powerAnimation.TriggerPowerResult(UI.CombatController.PowerTriggerType.PostHit, behaviour.hitType);
            }
        }

        protected override void OnClipUpdate(ScriptPlayable<PowerTriggerBehaviour> clip, PowerTriggerBehaviour behaviour) { }
	}
}
