/*
 * Panel cell that toggles a child fill panel and records that state in IsFilled, initializing
 * itself first if needed.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class RebelPowerPanelCell : AnimatingPanel
    {
        [Header("Rebel Power Panel Cell")]
        [SerializeField]
        private AnimatingPanel fill;

        public bool IsFilled { get; private set; }

        public void SetFill(bool isFilled)
        {
            if (!isInitialized)
                Init();
            IsFilled = isFilled;
            fill.SetVisible(isFilled);
        }
    }
}
