/*
 * Turns adversary events (killed, promoted, revived) into log lines. Each call takes a cell from
 * the pool, fills a localized template with the adversary's name and plays the cell's animation.
 * Cells are not handed back here; they stay until HideAllCells or Init clears the pool. Every
 * public method initializes the panel on first use.
 */
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class AdversaryHierarchyActivityLogPanel : AnimatingPanel
    {
        [Header("Activity Log Panel")]
        [SerializeField] private ObjectPool cellPool = null;

        public void ShowAdversaryKilled(IAdversary adversary)
        {
            if(!isInitialized)
            {
                Init();
            }

            // The check comes after Init, so even a call with a null adversary leaves the panel
            // initialized, but it adds no line.
            if(adversary == null)
            {
                return;
            }

            AdversaryHierarchyActivityLogCell cell = cellPool.Obtain<AdversaryHierarchyActivityLogCell>();
            cell.SetText(string.Format(Game.GetUIString("adversaryHierarchyActivityLogKilled"), adversary.FullName));
            cell.PlayTextAnimation();
        }

        public void ShowAdversaryPromoted(IAdversary adversary)
        {
            if(!isInitialized)
            {
                Init();
            }

            if (adversary == null)
            {
                return;
            }

            AdversaryHierarchyActivityLogCell cell = cellPool.Obtain<AdversaryHierarchyActivityLogCell>();
            // The template gets FullName as its first argument and the rank name as its second; an
            // adversary with no rank gives an empty second argument.
            cell.SetText(string.Format(Game.GetUIString("adversaryHierarchyActivityLogPromoted"), adversary.FullName, adversary.Rank != null ? adversary.Rank.Name : string.Empty));
            cell.PlayTextAnimation();
        }

        public void ShowAdversaryRevived(IAdversary adversary)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (adversary == null)
            {
                return;
            }

            AdversaryHierarchyActivityLogCell cell = cellPool.Obtain<AdversaryHierarchyActivityLogCell>();
            cell.SetText(string.Format(Game.GetUIString("adversaryHierarchyActivityLogRevived"), adversary.FullName));
            cell.PlayTextAnimation();
        }

        public void HideAllCells()
        {
            if (!isInitialized)
            {
                Init();
            }

            cellPool.Clear<AdversaryHierarchyActivityLogCell>();
        }

        protected override void Init()
        {
            base.Init();

            // Just in case any cells are marked visible when they shouldn't be
            cellPool.Clear<AdversaryHierarchyActivityLogCell>();
        }
    }
}
