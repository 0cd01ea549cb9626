using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// A <see cref="GameElement"/> that represents a structural change to
    /// the <see cref="AdversaryHierarchy"/>.
    /// </summary>
    public class AdversaryHierarchyDelta : GameElement, IAdversaryHierarchyDelta
    {
        #region Properties

        /// <summary>
        /// Gets the <see cref="HierarchyDeltaType"/> of this delta.
        /// </summary>
        public HierarchyDeltaType Type => type;

        /// <summary>
        /// Gets the <see cref="HierarchyDeltaContext"/> of this delta.
        /// </summary>
        public HierarchyDeltaContext Context => context;

        /// <summary>
        /// Gets the <see cref="IAdversary"/> involved in this delta.
        /// </summary>
        public IAdversary Adversary => adversary;

        /// <summary>
        /// Gets the primary <see cref="IAdversaryHierarchyRank"/> involved
        /// in this delta.
        /// </summary>
        public IAdversaryHierarchyRank Rank => rank;

        /// <summary>
        /// Gets the secondary <see cref="IAdversaryHierarchyRank"/> involved
        /// in this delta, if any.
        /// </summary>
        public IAdversaryHierarchyRank Other => other;

        /// <summary>
        /// Gets the <see cref="IAdversaryChatter"/> associated with this
        /// delta, if any.
        /// </summary>
        public IAdversaryChatter Chatter => chatter;

        /// <summary>
        /// Gets the <see cref="EventStage"/> to show before this delta, if any.
        /// </summary>
        public EventStage Cutscene => cutscene;

        /// <summary>
        /// Gets a flag indicating whether this delta is considered more
        /// important than a typical delta.
        /// </summary>
        public bool Important => important;

        /// <summary>
        /// If this change comes from a local incident (morale check, promotion feud)
        /// gets the <see cref="AdversaryTraitData"/> associated with this incident.
        /// </summary>
        public AdversaryTraitData Trait => trait;
        #endregion

        #region Fields

        /// <summary>
        /// The backing field for the <see cref="Type"/> property.
        /// </summary>
        /// <see cref="Type"/>
        private HierarchyDeltaType type;

        /// <summary>
        /// The backing field for the <see cref="Context"/> property.
        /// </summary>
        /// <see cref="Context"/>
        private HierarchyDeltaContext context;

        /// <summary>
        /// The backing field for the <see cref="Adversary"/> property.
        /// </summary>
        /// <see cref="Adversary"/>
        private Adversary adversary;

        /// <summary>
        /// The backing field for the <see cref="Rank"/> property.
        /// </summary>
        /// <see cref="Rank"/>
        private AdversaryHierarchyRank rank;


        /// <summary>
        /// The backing field for the <see cref="Other"/> property.
        /// </summary>
        /// <see cref="Other"/>
        private AdversaryHierarchyRank other;


        /// <summary>
        /// The backing field for the <see cref="Chatter"/> property.
        /// </summary>
        /// <see cref="Chatter"/>
        private AdversaryChatter chatter;

        /// <summary>
        /// The backing field for the <see cref="Cutscene"/> property.
        /// </summary>
        /// <see cref="Cutscene"/>
        private EventStage cutscene;

        /// <summary>
        /// The backing field for the <see cref="Important"/> property.
        /// </summary>
        /// <see cref="Important"/>
        private bool important;

        /// <summary>
        /// Backing field for the Trait property. It stays null unless the delta comes from a local
        /// incident such as a morale check or promotion feud.
        /// </summary>
        private AdversaryTraitData trait;
        #endregion

        #region Initialization

        /// <summary>
        /// Creates a new <see cref="AdversaryHierarchyDelta"/> instance that uses
        /// the specified parameters.
        /// </summary>
        /// <param name="hierarchy">
        /// The <see cref="AdversaryHierarchy"/> that makes this delta.
        /// </param>
        /// <param name="type">
        /// The <see cref="HierarchyDeltaType"/> that is used by this delta.
        /// </param>
        /// <param name="context">
        /// The <see cref="HierarchyDeltaContext"/> that is used by this delta.
        /// </param>
        /// <param name="adversary">
        /// The <see cref="Adversary"/> involved in this delta, if any.
        /// </param>
        /// <param name="rank">
        /// The primary <see cref="AdversaryHierarchyRank"/> involved in
        /// this delta.
        /// </param>
        /// <param name="other">
        /// The secondary <see cref="AdversaryHierarchyRank"/> involved in
        /// this delta, if any.
        /// </param>
        /// <param name="chatter">
        /// The <see cref="AdversaryChatter"/> associated with this delta,
        /// if any.
        /// </param>
        /// <param name="cutscene">
        /// The <see cref="EventStage"/> to show before this delta, if any.
        /// </param>
        /// <param name="important">
        /// Whether this delta is considered more important than a typical
        /// delta.
        /// </param>
        /// <param name="trait">
        /// The associated trait, or null if none.
        /// </param>
        public AdversaryHierarchyDelta(AdversaryHierarchy hierarchy,
            HierarchyDeltaType type,
            HierarchyDeltaContext context,
            Adversary adversary,
            AdversaryHierarchyRank rank,
            AdversaryHierarchyRank other = null,
            AdversaryChatter chatter = null,
            EventStage cutscene = null,
            bool important = false,
            AdversaryTraitData trait = null) : base(hierarchy)
        {
            // The hierarchy goes to the base as the owning element. The fields keep the concrete
            // types, and the properties expose them through their interfaces.
            this.type = type;
            this.context = context;
            // May be null when no single adversary is involved. Other, Chatter, Cutscene and Trait
            // default to null and Important to false.
            this.adversary = adversary;
            this.rank = rank;
            this.other = other;
            this.chatter = chatter;
            this.cutscene = cutscene;
            this.important = important;
            this.trait = trait;
        }

        /// <summary>
        /// Creates a new <see cref="AdversaryHierarchyDelta"/> instance that uses
        /// the specified parameters.
        /// </summary>
        /// <param name="context">
        /// The <see cref="IGameContext"/> for this instance.
        /// </param>
        public AdversaryHierarchyDelta(IGameContext context) : base(context)
        {
        }
        #endregion

        #region Serialization

        /// <inheritdoc cref="IDGSerializable.Load"/>
        public override void Load(SRRWGameSave.GameElementSave save)
        {
            // Base state is restored before the delta's own fields. Every field is overwritten
            // here, so an instance built with the IGameContext constructor holds only default
            // values until this runs.
            base.Load(save);
            // The save must be an AdversaryHierarchyDeltaSave. With any other type the cast gives
            // null, and the first Load call below throws a NullReferenceException.
            var data = save as SRRWGameSave.AdversaryHierarchyDeltaSave;
            // These reads cover the same nine fields that Save writes. A field added to one method
            // must also be added to the other, or it is lost on a save and load round trip.
            type = data.LoadType();
            context = data.LoadContext();
            // Adversary, Rank, Other, Chatter, Cutscene and Trait are references to other objects.
            // The optional ones may come back null, just as they may be null when built.
            adversary = data.LoadAdversary();
            rank = data.LoadRank();
            other = data.LoadOther();
            chatter = data.LoadChatter();
            cutscene = data.LoadCutscene();
            important = data.LoadImportant();
            trait = data.LoadTrait();
        }

        /// <inheritdoc cref="IDGSerializable.Save"/>
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            // Base state is written first, matching the order in Load. Each line below casts
            // again. A save of another type makes the cast null, and the first call throws before
            // any delta field is written.
            base.Save(save);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveType(type);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveContext(context);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveAdversary(adversary);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveRank(rank);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveOther(other);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveChatter(chatter);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveCutscene(cutscene);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveImportant(important);
            (save as SRRWGameSave.AdversaryHierarchyDeltaSave).SaveTrait(trait);
        }
        #endregion
    }
}
