/*
 * Button cell that remembers a unit and toggles its highlight panel. Both setters run Init first
 * if needed, so they work on a cell that has not been initialized yet.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CamaraderieUnitTargetingCell : NavigableButton
    {
        #region Properties

        public Unit Unit { get; private set; }

        #endregion

        [HeaderAttribute("Targeting Cell")]
        [SerializeField] private AnimatingPanel highlight;

        public void SetUnit(Unit unit)
        {
            if(!isInitialized)
            {
                Init();
            }

            this.Unit = unit;
        }

        public void EnableTargetingHighlight(bool doEnable)
        {
            if(!isInitialized)
            {
                Init();
            }

            highlight.SetVisible(doEnable);
        }
    }
}
