/*
 * Passes a unit preparation event to the combat for processing and returns to the ready state
 * within the same Process call, with no animation or input of its own.
 */
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class CombatController
    {
        private class UnitPreparationState: CombatControllerState
        {
            private UnitPreparationEvent unitPreparationEvent;

            public UnitPreparationState(CombatController combatController, UnitPreparationEvent unitPreparationEvent): base(combatController)
            {
                this.unitPreparationEvent = unitPreparationEvent;
            }

            public override void Process()
            {
                Combat.ProcessCombatEvent(unitPreparationEvent);
                BackToReady();
            }
        }
    }
}
