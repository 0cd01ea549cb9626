using UnityEngine;
using System.Collections.Generic;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class MissionCompleteSquadView : FadeAndScalePanel
    {
        private const int MaxSquadUnits = 6;

        [Header("Squad View")]

        [SerializeField]
        private MissionCompleteUnitStatusCell unitStatusCellTemplate = null;

        private List<MissionCompleteUnitStatusCell> cells = new List<MissionCompleteUnitStatusCell>();

        private Squad squad;

        private int currentUnitIndex;

        private int configuredCount;
        
        protected override void Init()
        {
            // The template is only a source for clones; it stays hidden so it never shows as an
            // extra cell.
            unitStatusCellTemplate.gameObject.SetActive(false);
            
            //Instantiate enough cells to make room for 6 units.
            for(int i = 0; i < MaxSquadUnits; i++)
            {
                // Clones share the template's parent, so they take the same layout slot as the
                // template.
                MissionCompleteUnitStatusCell componentCell = Instantiate(unitStatusCellTemplate, unitStatusCellTemplate.transform.parent);
                
                componentCell.gameObject.SetActive(false);

                cells.Add(componentCell);
            }

            // Runs after the cells exist, so base setup sees all six clones.
            base.Init();
        }

        public void Configure(Squad squad)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.squad = squad;

            // First we want to fill all cells with players that got through missions alive.
            int count = 0;

            // Each index is counted in at most one of the two loops, so count never exceeds
            // MaxSquadUnits and cells[count] stays in range.
            for (int i = 0; i < MaxSquadUnits; i++)
            {
                Unit unit = squad.GetUnitAtIndex(i);

                if (unit != null && unit.CurrentHealth > 0)
                {
                    cells[count].Configure(unit, false);

                    count++;
                }
            }

            //Then remaining filler cells for players who are dead.
            for (int i = 0; i < MaxSquadUnits; i++)
            {
                Unit unit = squad.GetUnitAtIndex(i);

                if (unit != null && unit.CurrentHealth <= 0)
                {
                    cells[count].Configure(unit, true);

                    count++;
                }
            }

            // Cells past configuredCount may still hold units from an earlier squad, but
            // ShowNextUnit never reaches them.
            currentUnitIndex = 0;

            configuredCount = count;

            // Everything starts hidden so ShowNextUnit can reveal the cells one at a time.
            DisableAllCells();
        }

        //return true if there are more units to show.
        public bool ShowNextUnit(float transitionTime = 1f)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (squad == null)
            {
                return false;
            }

            // With no configured cells, nothing is shown.
            if (currentUnitIndex >= configuredCount)
            {
                return false;
            }

            //We have to continually loop until we get a unit that isn't null.
            bool isActivated = false;

            while (!isActivated)
            {
                if (cells[currentUnitIndex].Unit != null)
                {
                    cells[currentUnitIndex].SetVisible(true, transitionTime);

                    isActivated = true;
                }

                currentUnitIndex++;

                // This returns false right after showing the last cell. With 3 configured units,
                // three calls return true, true, false, and the third call still shows the third
                // unit.
                if (currentUnitIndex >= configuredCount)
                {
                    return false;
                }
            }

            //We found a Unit so return a bool of whether there are more cells to show afterwards.
            return isActivated;
        }

        public void DisableAllCells()
        {
            if(!isInitialized)
            {
                Init();
            }

            int count = cells.Count;
            
            for(int i = 0; i < count; i++)
            {
                cells[i].gameObject.SetActive(false);
            }
        }
    }
}
