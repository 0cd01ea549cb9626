using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// The overlay shown while the player inspects the units on the battlefield (shown and hidden by the combat inspect state).
    /// </summary>
    public class CombatUnitInspectModeController : AnimatingPanel
    {
    }
}
