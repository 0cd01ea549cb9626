/*
 * Shows a row of cells that mirrors a MissionTrigger's progress: Y sets how many cells are shown,
 * X sets how many are filled, and an extra indicator appears once the filled count reaches the
 * maximum. SetMissionTrigger subscribes to the trigger's update event. Both the first call and
 * each later update rebuild the row through SetMaxCells and then SetFilledCells, in that order,
 * because filling only walks cells that already exist. Cells are pooled: hidden ones are reused,
 * and new ones are cloned alternately from the down and up templates.
 */
using System.Collections.Generic;
using UnityEngine;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class RebelPowerPanel : AnimatingPanel
    {
        [Header("Rebel Power Panel")]
        [SerializeField]
        private AnimatingPanel allCellsFullIndicator;

        [SerializeField]
        private RebelPowerPanelCell upCellTemplate;

        [SerializeField]
        private RebelPowerPanelCell downCellTemplate;

        private List<RebelPowerPanelCell> cells = new List<RebelPowerPanelCell>();
        /// <summary>
        /// Flips on each new clone, and cells are only ever appended, so even list indexes come
        /// from the down template and odd ones from the up template.
        /// </summary>
        private bool isDownCellNext = true;

        public MissionTrigger MissionTrigger { get; private set; }
        public string UnitID { get; private set; }
        public int MaxCells { get; private set; }
        public int FilledCells { get; private set; }

        protected override void Init()
        {
            upCellTemplate.SetVisible(false, 0f);
            downCellTemplate.SetVisible(false, 0f);
            base.Init();
        }

        public void SetMissionTrigger(MissionTrigger missionTrigger)
        {
            if (!isInitialized)
                Init();
            // Unsubscribing from the previous trigger first stops its updates from changing this
            // panel after it is replaced; passing null only detaches and leaves the cells as they
            // are.
            if (MissionTrigger != null)
            {
                MissionTrigger.OnMissionTriggerUpdated -= OnMissionTriggerUpdated;
            }
            MissionTrigger = missionTrigger;
            if (MissionTrigger != null)
            {
                MissionTrigger.OnMissionTriggerUpdated += OnMissionTriggerUpdated;
                SetMaxCells(MissionTrigger.Y);
                SetFilledCells(MissionTrigger.X);
            }
        }

        private void OnMissionTriggerUpdated(MissionTrigger missionTrigger)
        {
            SetMaxCells(MissionTrigger.Y);
            SetFilledCells(MissionTrigger.X);
        }

        private void SetMaxCells(int maxCells)
        {
            if (!isInitialized)
                Init();
            MaxCells = maxCells;
            // Hiding every cell first makes them all free for GetPooledCell, which then hands them
            // back in list order. Each one is shown before the next request so it is not returned
            // twice, and a maxCells of zero or less leaves every cell hidden.
            EnableAllCells(false);
            for (int i = 0; i < maxCells; i++)
            {
                RebelPowerPanelCell cell = GetPooledCell();
                cell.SetVisible(true, 0f);
                cell.SetFill(false);
            }
        }

        private void SetFilledCells(int filledCells)
        {
            if (!isInitialized)
                Init();
            FilledCells = filledCells;
            for (int i = 0; i < cells.Count; i++)
            {
                cells[i].SetFill(i < filledCells);
            }
            // With MaxCells 3 and 3 filled the indicator shows; with MaxCells 0 it shows at once,
            // since 0 >= 0.
            if (allCellsFullIndicator != null)
                allCellsFullIndicator.SetVisible(FilledCells >= MaxCells);
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach (RebelPowerPanelCell cell in cells)
            {
                cell.SetVisible(doEnable, 0f);
            }
        }

        private RebelPowerPanelCell GetPooledCell()
        {
            for (int i = 0, l = cells.Count; i < l; i++)
            {
                if (!cells[i].IsVisible)
                    return cells[i];
            }
            RebelPowerPanelCell template = isDownCellNext ? downCellTemplate : upCellTemplate;
            isDownCellNext = !isDownCellNext;
            RebelPowerPanelCell cell = Instantiate(template, template.transform.parent);
            cell.SetFill(false);
            cells.Add(cell);
            return cell;
        }
    }
}
