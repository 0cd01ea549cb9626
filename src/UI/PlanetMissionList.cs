/*
 * Displays a list of mission names by cloning a hidden template cell into a pool, hiding every
 * pooled cell, then filling one cell per name in order. An empty or null list hides the whole list
 * instead. When asked, only the first name gets the active styling.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class PlanetMissionList : GameMonoBehaviour
    {
        [SerializeField] private PlanetMissionListCell missionNameTemplate;

        private bool isInitialized = false;
        /// <summary>
        /// Pool of clones that only grows; the template itself is never part of it.
        /// </summary>
        private List<PlanetMissionListCell> cells;

        private void Init()
        {
            cells = new List<PlanetMissionListCell>();

            missionNameTemplate.UpdateView(null);

            isInitialized = true;
        }

        public void UpdateView(string[] missionNames, bool isMissionUnlocked = false)
        {
            if(isInitialized == false)
            {
                Init();
            }

            if (missionNames == null || missionNames.Length == 0)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);

            // A negative difference creates nothing: with 5 cells and 3 names, no cells are added,
            // all 5 are hidden and the first 3 are shown again.
            int cellDifference = missionNames.Length - cells.Count;
            CreateCells(cellDifference);

            DisableAllCells();

            for(int i = 0; i < missionNames.Length; i++)
            {
                cells[i].UpdateView(missionNames[i], i == 0 && isMissionUnlocked);
            }
        }

        private void DisableAllCells()
        {
            for(int i = 0; i < cells.Count; i++)
            {
                cells[i].UpdateView(null);
            }
        }

        private void CreateCells(int amount)
        {
            for(int i = 0; i < amount; i++)
            {
                PlanetMissionListCell cell = Instantiate(missionNameTemplate, missionNameTemplate.transform.parent);
                cells.Add(cell);
            }
        }
    }
}
