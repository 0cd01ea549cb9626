/*
 * Lists the missions of one planet as rows. SetPlanet stores the planet's mission list. UpdateView
 * hides every row, then fills one row per mission, reusing hidden rows and cloning the template
 * when it runs out. Row highlights are passed on through OnCellHighlighted, so other panels can
 * follow the cursor.
 */
using System.Collections.Generic;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MissionSelectionList : AnimatingPanel
    {
        [Header("Mission Selection List")]
        [SerializeField]
        private MissionSelectionListCell cellTemplate;

        [SerializeField]
        private ScrollingNavigableButtonGroup buttonGroup;


        private List<MissionSelectionListCell> cells = new List<MissionSelectionListCell>();


        public event System.Action<MissionSelectionListCell, bool> OnCellHighlighted = (a, b) => { };


        public IReadOnlyList<MissionData> Missions { get; private set; }

        public Planet Planet { get; private set; }

        public ScrollingNavigableButtonGroup ButtonGroup { get => this.buttonGroup; }


        protected override void Init()
        {
            // Hides the template so it serves only as the model for cloned rows.
            this.cellTemplate.SetVisible(false);

            this.buttonGroup.SetInputListener(MissionSelectionController.InputListener);

            base.Init();
        }

        public void SetPlanet(Planet planet)
        {
            if (this.isInitialized == false) this.Init();

            this.Planet = planet;
            if (this.Planet != null)
            {
                // For now, we're only going to show missions that are active on the planet. More than one can be scheduled at once.
                this.Missions = this.Planet.Missions;
            }
            else
            {
                this.Missions = null;
            }
        }

        public void UpdateView()
        {
            if (this.isInitialized == false) this.Init();

            if (this.Planet == null || this.Missions == null)
            {
                return;
            }

            // Hiding every cell first lets GetPooledCell hand out hidden cells in list order, and
            // cells beyond the mission count stay hidden. With 3 cells and 5 missions, 3 are
            // reused and 2 are cloned.
            this.EnableAllCells(false);

            foreach (MissionData missionData in this.Missions)
            {
                MissionSelectionListCell cell = this.GetPooledCell();
                cell.SetMissionData(missionData, this.Planet.IsMissionRestricted(missionData));
                cell.UpdateView();
                cell.SetVisible(true);
            }
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach (MissionSelectionListCell cell in this.cells)
            {
                cell.SetVisible(doEnable);
            }
        }

        private MissionSelectionListCell GetPooledCell()
        {
            foreach (MissionSelectionListCell cell in this.cells)
            {
                if (cell.IsVisible == false)
                {
                    return cell;
                }
            }

            // Clones share the template's parent and start hidden, so the caller decides when to
            // show them. The button group is then refreshed so navigation includes the new row.
            MissionSelectionListCell newCell = UnityEngine.GameObject.Instantiate<MissionSelectionListCell>(this.cellTemplate, this.cellTemplate.transform.parent);
            newCell.SetVisible(false);
            this.cells.Add(newCell);

            this.buttonGroup.RefreshButtonList();

            newCell.OnHighlighted += Cell_OnHighlighted;

            return newCell;
        }

        private void Cell_OnHighlighted(NavigableButton button, bool isHighlighted)
        {
            // Only gained highlights are forwarded, and only from list cells.
            if (isHighlighted == true && button is MissionSelectionListCell)
            {
                this.OnCellHighlighted(button as MissionSelectionListCell, isHighlighted);
            }
        }
    }
}
