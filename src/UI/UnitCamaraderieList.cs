/*
 * Lists, for one unit, a cell for each other unit in a squad, showing that pair's affection
 * progress. Configure stores the unit and the squad. UpdateView hides all pooled cells, then
 * visits the six squad positions (front top, middle and bottom, then back top, middle and bottom).
 * It adds a cell for each occupied position that does not hold the unit itself. Cells are cloned
 * from a hidden template and reused while hidden.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class UnitCamaraderieList : AnimatingPanel
    {
        #region PROPERTIES
        public Peltetix.SRRW.Engine.Unit Unit { get; private set; }
        public Peltetix.SRRW.Engine.Squad Squad { get; private set; }
        #endregion


        #region FIELDS
        [Header("Camaraderie List")]
        [SerializeField] private UnitCamaraderieListCell cellTemplate;

        /// <summary>
        /// Pool of cloned cells; it only grows, and a hidden cell is free for reuse.
        /// </summary>
        private List<UnitCamaraderieListCell> cells = new List<UnitCamaraderieListCell>();
        #endregion


        #region ABSTRACT && OVERRIDES
        protected override void Init()
        {
            cellTemplate.SetVisible(false, 0f);

            base.Init();
        }
        #endregion


        #region API
        /// <summary>
        /// Sets which Unit we are displaying the relationships for.
        /// </summary>
        /// <param name="unit">Unit.</param>
        /// <param name="squad">The squad to use for checking valid affections.</param>
        public void Configure(Peltetix.SRRW.Engine.Unit unit, Engine.Squad squad)
        {
            if(!isInitialized) Init();

            Unit = unit;
            Squad = squad;
        }

        public void UpdateView()
        {
            if(!isInitialized) Init();

            // Hiding before the null check means an unconfigured list shows no cells from an
            // earlier unit.
            EnableAllCells(false);

            if(Unit == null || Squad == null) return;

            // The order of these checks sets the on-screen order. For example, a unit in the front
            // middle with squad mates at front top, back top and back bottom gets cells in that
            // order.
            Engine.Unit cUnit = Squad.FrontTopUnit;
            if(cUnit != null && Unit != cUnit) AddCellForUnit(cUnit);

            cUnit = Squad.FrontMiddleUnit;
            if(cUnit != null && Unit != cUnit) AddCellForUnit(cUnit);

            cUnit = Squad.FrontBottomUnit;
            if(cUnit != null && Unit != cUnit) AddCellForUnit(cUnit);

            cUnit = Squad.BackTopUnit;
            if(cUnit != null && Unit != cUnit) AddCellForUnit(cUnit);

            cUnit = Squad.BackMiddleUnit;
            if(cUnit != null && Unit != cUnit) AddCellForUnit(cUnit);

            cUnit = Squad.BackBottomUnit;
            if(cUnit != null && Unit != cUnit) AddCellForUnit(cUnit);
        }
        #endregion


        #region INTERNAL
        /// <summary>
        /// Fills a cell from the pair (Unit, unit): the achievement intervals and the current
        /// affection are both measured against the same maximum possible affection.
        /// </summary>
        private void AddCellForUnit(Engine.Unit unit)
        {
            if(Unit == null || unit == null) return;

            UnitCamaraderieListCell cell = GetPooledCell();

            cell.SetUnit(unit);
            cell.SetCamaraderieAffectionIntervals(Game.GetAffectionAchievementIntervals(Unit, unit), Game.GetMaximumPossibleAffection(Unit, unit));
            cell.SetCamaraderieProgress(Game.GetAffection(Unit, unit), Game.GetMaximumPossibleAffection(Unit, unit));
            // Shown with no animation; being visible is also what marks the cell as taken in
            // GetPooledCell.
            cell.SetVisible(true, 0f);
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach(UnitCamaraderieListCell cell in cells)
            {
                cell.SetVisible(doEnable, 0f);
            }
        }

        /// <summary>
        /// Returns the first hidden cell, or a new hidden clone of the template under its parent
        /// that joins the pool.
        /// </summary>
        private UnitCamaraderieListCell GetPooledCell()
        {
            foreach(UnitCamaraderieListCell cell in cells)
            {
                if(!cell.IsVisible)
                {
                    return cell;
                }
            }

            UnitCamaraderieListCell panel = Instantiate(cellTemplate, cellTemplate.transform.parent);
            panel.SetVisible(false, 0f);
            cells.Add(panel);

            return panel;
        }
        #endregion
    }
}
