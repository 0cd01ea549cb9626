using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// The panel that appears at the top of the rebel base screen, controlling the buttons used to switch between areas.
    /// </summary>
    public class RebelBaseTopButtonsBar : FadeAndScalePanel
    {
        [Header("Top Buttons")]
        [SerializeField] private NavigableButtonGroup buttonGroup;
        [SerializeField] private NavigableButton squadButton;
        [SerializeField] private NavigableButton barracksButton;
        [SerializeField] private NavigableButton hangarButton;
        [SerializeField] private NavigableButton labButton;

        /// <summary>
        /// These buttons trigger a rebellion win or loss directly.
        /// </summary>
        [Header("Debug")]
        [SerializeField] private NavigableButton rebellionWinButton;
        [SerializeField] private NavigableButton rebellionLoseButton;

        /// <summary>
        /// The button group controlling navigation between the buttons on the panel.
        /// </summary>
        public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }

        /// <summary>
        /// The button that goes to the squad screen.
        /// </summary>
        public NavigableButton SquadButton { get { return squadButton; } }

        /// <summary>
        /// The button that goes to the barracks screen.
        /// </summary>
        public NavigableButton BarracksButton { get { return barracksButton; } }

        /// <summary>
        /// The button that goes to the hangar screen.
        /// </summary>
        public NavigableButton HangarButton { get { return hangarButton; } }

        /// <summary>
        /// The button that goes to the lab screen.
        /// </summary>
        public NavigableButton LabButton { get { return labButton; } }

        /// <summary>
        /// The button that triggers a rebellion win.
        /// </summary>
        public NavigableButton RebellionWinButton { get { return rebellionWinButton; } }

        /// <summary>
        /// The button that triggers a rebellion lose.
        /// </summary>
        public NavigableButton RebellionLoseButton { get { return rebellionLoseButton; } }

        /// <summary>
        /// Selects the default tab.
        /// </summary>
        public void SelectDefaultTab()
        {
            // Moves the highlight to the default button first, because SelectHighlightedButton
            // acts on whatever is highlighted.
            buttonGroup.NavigateToDefaultButton();
            buttonGroup.SelectHighlightedButton();
        }

        /// <summary>
        /// Selects the next button in the bar.
        /// </summary>
        public void SelectNextButton()
        {
            // Cycles Barracks, then Lab, then Squad, then back to Barracks. The hangar button is
            // not in the cycle. From any other button nothing new is selected, but navigation
            // still moves to the current selection. The else-if chain matters: if Select(true)
            // changes FirstSelectedButton, independent ifs could advance more than one step.
            if (buttonGroup.FirstSelectedButton == barracksButton)
            {
                labButton.Select(true);
            }
            else if (buttonGroup.FirstSelectedButton == labButton)
            {
                squadButton.Select(true);
            }
            else if (buttonGroup.FirstSelectedButton == squadButton)
            {
                barracksButton.Select(true);
            }
            // Keeps the navigation highlight on the selected button.
            buttonGroup.NavigateTo(buttonGroup.FirstSelectedButton);
        }

        /// <summary>
        /// Selects the previous button in the bar.
        /// </summary>
        public void SelectPreviousButton()
        {
            // Walks the same cycle in reverse: Barracks, then Squad, then Lab, then back to
            // Barracks.
            if (buttonGroup.FirstSelectedButton == barracksButton)
            {
                squadButton.Select(true);
            }
            else if (buttonGroup.FirstSelectedButton == labButton)
            {
                barracksButton.Select(true);
            }
            else if (buttonGroup.FirstSelectedButton == squadButton)
            {
                labButton.Select(true);
            }
            buttonGroup.NavigateTo(buttonGroup.FirstSelectedButton);
        }
    }
}
