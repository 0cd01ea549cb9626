/*
 * Tooltip panel that lists a unit's visible traits as pooled cells and can be moved to match a
 * target rect. Each public method initializes the panel on first use, so callers may fill or place
 * it before it has ever been shown.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// The tooltip describing the trait highlighted in a unit's description panel.
    /// </summary>
    public class CombatTraitInfoPanel : AnimatingPanel
    {
        [Header("Trait Panel")]
        [SerializeField] private RectTransform root = null;
        [SerializeField] private ObjectPool cellPool = null;

        protected override void Init()
        {
            // Pooled cells are released before base initialization, so the trait list starts
            // empty.
            cellPool.Clear<RosterUnitInfoTraitCell>();

            base.Init();
        }

        public void AddTrait(Trait trait)
        {
            if (!isInitialized) { Init(); }

            // Hidden traits get no cell at all.
            if (trait.TraitData.hidden)
            {
                return;
            }

            RosterUnitInfoTraitCell cell = cellPool.Obtain<RosterUnitInfoTraitCell>();
            // A cell is filled and then redrawn; SetTrait alone does not refresh its view.
            cell.SetTrait(trait);
            cell.UpdateView();
        }

        public void Clear()
        {
            if (!isInitialized) { Init(); }

            cellPool.Clear<RosterUnitInfoTraitCell>();
        }

        public void UpdatePosition(RectTransform target)
        {
            if (!isInitialized) { Init(); }

            root.MatchPosition(target);
        }
    }
}
