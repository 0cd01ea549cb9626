/*
 * Hands a successful maneuver event to the combat and returns straight to the ready state from
 * Process; Enter and Exit do nothing.
 */
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class CombatController
    {
        private class SuccessfulManeuverState: CombatControllerState
        {
            private SuccessfulManeuverEvent successfulManeuverEvent;
            
            public SuccessfulManeuverState(CombatController combatController, SuccessfulManeuverEvent successfulManeuverEvent): base(combatController)
            {
                this.successfulManeuverEvent = successfulManeuverEvent;
            }

            public override void Enter() { }
            public override void Exit() { }
            
            public override void Process()
            {
                Combat.ProcessCombatEvent(successfulManeuverEvent);
                BackToReady();
            }

            /// <summary>
            /// A click on the button first deselects it, then hides the maneuver-achieved panel and
            /// returns to ready after a half-second wait.
            /// </summary>
            private void MouseButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select(false);
                    OnBack();
                }
            }

            private void OnBack()
            {
                combatController.combatManeuverAchievedPanel.SetVisible(false);
                WaitThenGoBackToReady(0.5f);
            }
        }
    }
}
