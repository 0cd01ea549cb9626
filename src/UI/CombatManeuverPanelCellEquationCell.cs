using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// An equation cell shown in the middle of a Maneuver Cell - indiciates the relationship between several conditions.
    /// </summary>
    public class CombatManeuverPanelCellEquationCell: AnimatingPanel
    {
        [Header("Equation Cell")]
        [SerializeField] private GameObject additionIndicator = null;
        [SerializeField] private GameObject leadsToIndicator = null;

        public void ConfigureForAddition()
        {
            // Configuring can come before the panel has initialized itself, so Init runs first on
            // demand.
            if (!isInitialized)
            {
                Init();
            }

            // Exactly one indicator stays active, so the cell never shows both symbols.
            additionIndicator.SetActive(true);
            leadsToIndicator.SetActive(false);
        }

        public void ConfigureForLeadsTo()
        {
            if (!isInitialized)
            {
                Init();
            }

            additionIndicator.SetActive(false);
            leadsToIndicator.SetActive(true);
        }
    }
}
