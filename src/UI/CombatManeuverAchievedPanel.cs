/*
 * Shows one completed maneuver and its reward card: Configure stores both, draws the maneuver
 * through a maneuver cell with its success indicator on, and passes the card to the reward
 * display.
 */
using TMPro;
using UnityEngine;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Panel that shows after a maneuver is achieved.
    /// </summary>
    public class CombatManeuverAchievedPanel : AnimatingPanel
    {
        [Header("Maneuver Achieved Panel")]
        [SerializeField] private CombatManeuverPanelCell maneuverCell = null;
        [SerializeField] private CamaraderieCard cardReward = null;
        [SerializeField] private NavigableButton mouseButton = null;

        public ICamaraderieManeuver Maneuver { get; private set; } = null;
        public ICard Card { get; private set; } = null;
        /// <summary>
        /// Exposes the inspector-assigned button to other code.
        /// </summary>
        public NavigableButton MouseButton { get { return mouseButton; } }

        public void Configure(ICamaraderieManeuver maneuver, ICard rewardCard)
        {
            if (!isInitialized)
            {
                Init();
            }

            Maneuver = maneuver;
            Card = rewardCard;

            maneuverCell.Configure(maneuver);
            // Set after Configure, because the cell's own Configure hides the indicator while
            // resetting.
            maneuverCell.ShowSuccessfulIndicator(true);

            cardReward.Configure(Card);
        }
    }
}
