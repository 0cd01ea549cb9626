/*
 * Passes a warmup power event to the combat for processing and returns to the ready state within
 * the same Process call.
 */
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class CombatController
    {
        private class WarmupPowerState: CombatControllerState
        {
            private WarmupPowerEvent warmupPowerEvent;

            public WarmupPowerState(CombatController combatController, WarmupPowerEvent warmupPowerEvent): base(combatController) { this.warmupPowerEvent = warmupPowerEvent; }

            public override void Process()
            {
                Combat.ProcessCombatEvent(warmupPowerEvent);
                BackToReady();
            }
        }
    }
}
