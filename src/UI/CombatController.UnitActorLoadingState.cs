/*
 * Keeps the combat controller waiting until no unit actor is still loading. Process starts a
 * coroutine whose WaitWhile checks IsAnyUnitActorLoading every frame, and it returns to ready once
 * that check reports false.
 */
using static Peltetix.SRRW.Engine.Combat;
using System.Collections;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class CombatController
    {
        private class UnitActorLoadingState: CombatControllerState
        {
            public UnitActorLoadingState(CombatController combatController): base(combatController) { }

            public override void Process()
            {
                combatController.StartCoroutine(WaitForAllUnitActorsToLoad());
            }

            private IEnumerator WaitForAllUnitActorsToLoad()
            {
                yield return new WaitWhile(combatController.IsAnyUnitActorLoading);
                BackToReady();
            }
        }
    }
}
