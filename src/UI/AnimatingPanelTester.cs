/*
 * Test harness that each frame shows the assigned AnimatingPanel on S and hides it on H.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class AnimatingPanelTester : MonoBehaviour
    {
        public AnimatingPanel panel;

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.S))
            {
                panel.SetVisible(true);
            }
            if (Input.GetKeyDown(KeyCode.H))
            {
                panel.SetVisible(false);
            }
        }
    }
}
