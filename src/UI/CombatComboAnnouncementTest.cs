using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// This is a simple runtime tester for triggering CombatComboAnnouncer using keys.
    /// 
    /// To use:
    /// 1) Add this script to a GameObject in a Unity scene.
    /// 2) Set the GameObject's CombatComboAnnouncer script reference to your target script.
    /// 3) Press Play to test. P = Play; S = Stop.
    /// </summary>
    public class CombatComboAnnouncementTest : MonoBehaviour
    {
        public CombatComboAnnouncer announcer;

        void Update()
        {
            // These keys are fixed. Both are checked every frame, so pressing both at once plays
            // and then stops.
            if(Input.GetKeyDown(KeyCode.P))
			{
                // Does nothing when no announcer is assigned.
                announcer?.TestPlay();
			}
            if (Input.GetKeyDown(KeyCode.S))
            {
                announcer?.Stop();
            }
        }
    }
}
