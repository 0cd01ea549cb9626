/*
 * Declares three enumerations nested in CombatController: combat phases, with a transitioning
 * value before Enemy, Player and Execution; two hit types for power triggers; and six kinds of
 * power trigger.
 */
namespace Peltetix.SRRW.UI
{
    public partial class CombatController
    {
        public enum Phase
        {
            None,
            Intro,
            TransitioningToEnemy,
            Enemy,
            TransitioningToPlayer,
            Player,
            TransitioningToExecution,
            Execution,
            Result,
            Outro
        }

        public enum PowerTriggerHitType
        {
            Back,
            Down
        }

        public enum PowerTriggerType
        {
            Hit,
            PostHit,
            Move,
            Summon,
            Retreat,
            CaptureHero
        }
    }
}
