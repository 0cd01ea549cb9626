/*
 * Rebuilds an inspect list of a unit's effects and traits from two cell pools. SetEffects and
 * SetTraits only copy their input into owned lists; nothing is drawn until UpdateView runs.
 * UpdateView clears both pools and obtains one cell per entry that is not flagged hidden. Both
 * setters must therefore be called before that call for the view to reflect them.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Lists the effects and traits of the inspected combat unit.
    /// </summary>
    public class TraitAndEffectInspectPanel : AnimatingPanel
    {
        [Header("Trait And Effect Inspect Panel")]
        [SerializeField] private NavigableButton mouseBackButton = null;
        [SerializeField] private NavigableScrollRect scrollRect = null;
        [SerializeField] private ObjectPool effectCellPool = null;
        [SerializeField] private ObjectPool traitCellPool = null;

        private List<CombatUnitEffect> effects = new List<CombatUnitEffect>();
        private List<UnitTrait> traits = new List<UnitTrait>();

        public NavigableButton MouseBackButton => mouseBackButton;
        public NavigableScrollRect ScrollRect => scrollRect;

        public void SetEffects(IEnumerable<CombatUnitEffect> effects)
        {
            // Replaces rather than appends, so repeated calls never accumulate entries from an
            // earlier unit.
            this.effects.Clear();
            this.effects.AddRange(effects);
        }

        public void SetTraits(IEnumerable<UnitTrait> traits)
        {
            this.traits.Clear();
            this.traits.AddRange(traits);
        }

        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Returning all cells first keeps stale cells from a previous unit off the list when
            // the new unit has fewer entries.
            effectCellPool.Clear<CombatEffectDescriptionCell>();
            foreach (var effect in effects)
            {
                // Effects whose data is marked hidden get no cell, so the list may show fewer rows
                // than the unit has effects.
                if (effect.Effect.Effect.EffectData.hidden)
                {
                    continue;
                }

                var cell = effectCellPool.Obtain<CombatEffectDescriptionCell>();
                cell.SetEffect(effect);
                cell.UpdateView();
            }

            traitCellPool.Clear<RosterUnitInfoTraitCell>();
            foreach (var trait in traits)
            {
                if (trait.Trait.TraitData.hidden)
                {
                    continue;
                }

                var cell = traitCellPool.Obtain<RosterUnitInfoTraitCell>();
                // The cell takes the inner Trait, not the UnitTrait wrapper.
                cell.SetTrait(trait.Trait);
                cell.UpdateView();
            }
        }
    }
}
