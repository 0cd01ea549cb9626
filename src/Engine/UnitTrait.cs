/*
 * Ties a trait to a unit along with counters of hours, combats and missions elapsed since it was
 * applied or last refreshed. Callers advance the counters through the Elapse methods, HasExpired
 * compares them with the trait data's limits, and Refresh zeroes them. Load and Save call the base
 * class first, then carry the unit, trait, priority and all three counters through a unit trait
 * save.
 */
namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// A trait as it sits on a unit, with its expiry counters.
    /// </summary>
    public class UnitTrait : GameElement
    {
        public enum TraitPriority
        {
            Normal,
            Adversary
        }

        // Creation
        public UnitTrait(Unit unit, Trait trait, TraitPriority priority)
            : base(unit, unit.ID + "_" + trait.ID + "_" + System.Guid.NewGuid())
        {
            this.unit = unit;
            this.trait = trait;
            this.priority = priority;
        }
        /// <summary>
        /// Leaves every field unset or zero until Load restores it.
        /// </summary>
        public UnitTrait(IGameContext context) : base(context)
        {
        }

        // Loading/Saving
        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            SRRWGameSave.UnitTraitSave unitTraitSave = save as SRRWGameSave.UnitTraitSave;
            this.unit = unitTraitSave.LoadUnit();
            this.trait = unitTraitSave.LoadTrait();
            this.priority = unitTraitSave.LoadPriority();
            this.elapsedHours = unitTraitSave.LoadElapsedHours();
            this.elapsedCombats = unitTraitSave.LoadElapsedCombats();
            this.elapsedMissions = unitTraitSave.LoadElapsedMissions();
        }
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.UnitTraitSave).SaveUnit(this.unit);
            (save as SRRWGameSave.UnitTraitSave).SaveTrait(this.trait);
            (save as SRRWGameSave.UnitTraitSave).SavePriority(this.priority);
            (save as SRRWGameSave.UnitTraitSave).SaveElapsedHours(this.elapsedHours);
            (save as SRRWGameSave.UnitTraitSave).SaveElapsedCombats(this.elapsedCombats);
            (save as SRRWGameSave.UnitTraitSave).SaveElapsedMissions(this.elapsedMissions);
        }

        // Properties
        public Trait Trait => trait;

        // Duration
        public void ElapseHours(int hoursElapsed)
        {
            elapsedHours += hoursElapsed;
        }
        public void ElapseCombats()
        {
            elapsedCombats++;
        }
        public void ElapseMissions()
        {
            elapsedMissions++;
        }
        /// <summary>
        /// A limit of zero or less turns that counter off, and any counter that reaches its limit
        /// expires the trait. With expiresInHours 24 and the other limits at 0, ElapseHours(10)
        /// followed by ElapseHours(14) reaches 24 and expires it.
        /// </summary>
        public bool HasExpired()
        {
            return (trait.TraitData.expiresInHours > 0 && elapsedHours >= trait.TraitData.expiresInHours)
                || (trait.TraitData.expiresInCombats > 0 && elapsedCombats >= trait.TraitData.expiresInCombats)
                || (trait.TraitData.expiresInMissions > 0 && elapsedMissions >= trait.TraitData.expiresInMissions);
        }
        /// <summary>
        /// Restarts every duration from zero and leaves the trait and priority as they are.
        /// </summary>
        public void Refresh()
        {
            elapsedHours = 0;
            elapsedCombats = 0;
            elapsedMissions = 0;
        }

        // Members
        private Unit unit;
        private Trait trait;
        private TraitPriority priority;
        private int elapsedHours;
        private int elapsedCombats;
        private int elapsedMissions;
    }
}
