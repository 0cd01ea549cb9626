using UnityEngine;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Controls the display of a barracks squad unit on screen.
    /// </summary>
    public class RebelBaseBarracksSquadUnit : NavigableButton
    {
        #region Inspector

        /// <summary>
        /// The object that controls the portait display for this cell.
        /// </summary>
        [Header("Barracks Squad Unit")]
        [SerializeField] private UnitPortrait unitPortrait;

        /// <summary>
        /// The object that controls the loack indicator for this cell.
        /// </summary>
        [SerializeField] private GameObject lockedIndicator;

        #endregion

        /// <summary>
        /// The owning squad view. It is null until Configure, and highlights are not forwarded
        /// while it is null.
        /// </summary>
        private RebelBaseBarracksSquad controller;
        private Unit unit;
        private bool isLocked = false;

        /// <summary>
        /// The unit in this cell.
        /// </summary>
        public Unit Unit { get { return unit; } }

        /// <summary>
        /// Configures this controller.
        /// </summary>
        /// <param name="controller"></param>
        public void Configure(RebelBaseBarracksSquad controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// Updates the view.
        /// </summary>
        public void UpdateView(Unit unit, bool isLocked = false)
        {
            this.unit = unit;
            this.isLocked = isLocked;
            // An empty, unlocked cell is hidden. An empty locked cell shows only the lock
            // indicator.
            if (unit == null && !isLocked)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            UpdatePortait();
            UpdateLockedIndicator();
        }

        /// <summary>
        /// Updates the unit portrait to match the unit information.
        /// </summary>
        private void UpdatePortait()
        {
            // With no unit, the portrait is left as it was.
            if (unit == null) return;
            unitPortrait.SetPortrait(unit);
        }

        /// <summary>
        /// Updates the locked indicator to match the unit information.
        /// </summary>
        private void UpdateLockedIndicator()
        {
            lockedIndicator.SetActive(isLocked);
        }

        /// <summary>
        /// Called when this cell was highlighted via navigation or clicking.
        /// </summary>
        /// <param name="doHighlight"></param>
        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);
            // Checks IsHighlighted after the base call instead of doHighlight. Only highlight-on
            // is forwarded, so listeners never receive false from this path.
            if (IsHighlighted)
            {
                if (controller != null)
                {
                    controller.HighlightCell(this, true);
                }
            }
        }
    }
}
