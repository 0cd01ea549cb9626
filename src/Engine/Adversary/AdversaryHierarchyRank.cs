using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// Represents a rank in the <see cref="AdversaryHierarchy"/>.
    /// </summary>
    public class AdversaryHierarchyRank : GameElement, IAdversaryHierarchyRank
    {
        #region Properties

        /// <summary>
        /// Gets the <see cref="Peltetix.SRRW.Data.AdversaryRankData"/> that defines this rank.
        /// </summary>
        public AdversaryRankData AdversaryRankData => adversaryRankData;

        /// <summary>
        /// Gets the name of this rank.
        /// </summary>
        public string Name => Game.GetAdversaryString(adversaryRankData.name);

        /// <summary>
        /// Gets the icon of this rank.
        /// </summary>
        public string Icon => adversaryRankData.icon;

        /// <summary>
        /// Gets the <see cref="IAdversary"/> associated with this rank.
        /// </summary>
        public IAdversary Adversary => adversary;

        /// <summary>
        /// Gets a flag indicating whether this rank cannot be interacted with
        /// and is treated like another galaxy.
        /// </summary>
        public bool Offscreen => adversaryRankData.offscreen;

        /// <summary>
        /// Gets the subordinate ranks that are mapped to this rank.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<IAdversaryHierarchyRank> Subordinates => subordinates.ReadOnly;


        /// <summary>
        /// Gets the hierarchy value of this rank.
        /// </summary>
        public int HierarchyValue => adversaryRankData.hierarchyValue + adversary.ModHierarchyValue;

        /// <summary>
        /// Gets the initial tier of this rank.
        /// </summary>
        public int InitialTier => adversaryRankData.initialTier;

        /// <summary>
        /// Gets whether this rank has a pending resurrection to consume.
        /// </summary>
        public bool PendingResurrection => pendingResurrection;

        /// <summary>
        /// Gets whether this rank does not care about personality (or anything else) modifiers.
        /// </summary>
        public bool HidePersonalityBadges => adversaryRankData.hidePersonalityBadges;

        #endregion

        #region Fields

        /// <summary>
        /// The backing field for the <see cref="Peltetix.SRRW.Data.AdversaryRankData"/> property.
        /// </summary>
        /// <see cref="AdversaryRankData"/>
        private AdversaryRankData adversaryRankData;

        /// <summary>
        /// The backing field for the <see cref="Adversary"/> property.
        /// </summary>
        /// <see cref="Adversary"/>
        private Adversary adversary;

        /// <summary>
        /// The backing field for the <see cref="Subordinates"/> property.
        /// </summary>
        /// <see cref="Subordinates"/>
        private GameElementCollection<AdversaryHierarchyRank> subordinates;


        /// <summary>
        /// The backing field for the <see cref="AdversaryHierarchyRank.PendingResurrection"/> property.
        /// </summary>
        /// <see cref="AdversaryHierarchyRank.PendingResurrection"/>
        private bool pendingResurrection;
        #endregion

        #region Initialization

        /// <summary>
        /// Creates a new <see cref="AdversaryHierarchyRank"/> instance that uses
        /// the specified parameters.
        /// </summary>
        /// <param name="context">
        /// The <see cref="IGameContext"/> for this instance.
        /// </param>
        /// <param name="adversaryRankData">
        /// The <see cref="Peltetix.SRRW.Data.AdversaryRankData"/> that defines this rank.
        /// </param>
        public AdversaryHierarchyRank(IGameContext context,
            AdversaryRankData adversaryRankData,
            string adversaryID = null) : base(context, adversaryRankData)
        {
            // Stored first, because every later step in this constructor reads the rank data.
            this.adversaryRankData = adversaryRankData;

            // With no adversary ID given, one is picked at random from the rank's candidate
            // adversaries. Subordinate ranks built below always take this path.
            if (string.IsNullOrEmpty(adversaryID))
            {
                adversaryID = adversaryRankData.candidateAdversaries.RandomElement();
            }

            // Generates the adversary who holds this rank. It starts revealed when the rank data
            // says so.
            adversary = Game.GenerateAdversary(adversaryID,
                adversaryRankData.beginsRevealed);
            // Progression is set from this rank before its fixed and generated badges are added.
            // GenerateReplacement and ReplaceWithAdversary follow the same order.
            adversary.SetProgression(adversaryRankData);
            adversary.AddBadges(adversaryRankData.badges,
                adversaryRankData.generatedBadges, adversaryRankData.generatedBadgeCount);
            subordinates = new GameElementCollection<AdversaryHierarchyRank>();
            // Builds the whole subtree. Each subordinate rank ID is resolved and constructed
            // recursively, and each gets its own randomly chosen adversary.
            foreach (var rankID in adversaryRankData.subordinateRanks)
            {
                var subordinateRankData = Game.GetAdversaryRankData(rankID);
                subordinates.Add(new AdversaryHierarchyRank(context, subordinateRankData));
            }
        }

        /// <summary>
        /// Creates a new <see cref="AdversaryHierarchyRank"/> instance that uses
        /// the specified parameters.
        /// </summary>
        /// <param name="context">
        /// The <see cref="IGameContext"/> for this instance.
        /// </param>
        public AdversaryHierarchyRank(IGameContext context) : base(context)
        {
        }
        #endregion

        #region Serialization

        /// <inheritdoc cref="IDGSerializable.Load"/>
        public override void Load(SRRWGameSave.GameElementSave save)
        {
            // Restores the fields straight from the save. Nothing is regenerated here.
            base.Load(save);
            var data = save as SRRWGameSave.AdversaryHierarchyRankSave;
            adversaryRankData = data.LoadAdversaryRankData();
            adversary = data.LoadAdversary();
            subordinates = data.LoadSubordinates();
            pendingResurrection = data.LoadPendingResurrection();
        }

        /// <inheritdoc cref="IDGSerializable.Save"/>
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            // Writes the same four fields that Load reads back.
            base.Save(save);
            (save as SRRWGameSave.AdversaryHierarchyRankSave).SaveAdversaryRankData(
                adversaryRankData);
            (save as SRRWGameSave.AdversaryHierarchyRankSave).SaveAdversary(adversary);
            (save as SRRWGameSave.AdversaryHierarchyRankSave).SaveSubordinates(subordinates);
            (save as SRRWGameSave.AdversaryHierarchyRankSave).SavePendingResurrection(pendingResurrection);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Adds a branch to this tree with the specified rank ID, targeting
        /// the next rank in the hierarchy. 
        /// </summary>
        /// <param name="rankID">
        /// The ID of the rank to add to this branch.
        /// </param>
        public void AddBranch(string rankID)
        {
            // Get the AdversaryRankData from its ID
            var adversaryRankData = Game.GetAdversaryRankData(rankID);

            // Try to exit early if something went wrong
            if (adversaryRankData == null)
            {
                // An unknown rank ID adds no branch and reports nothing to the caller.
                return;
            }

            // Create the branch
            subordinates.Add(new AdversaryHierarchyRank(this,
                adversaryRankData));
        }
        #endregion

        #region AdversaryHierarchyRank

        /// <inheritdoc cref="IAdversaryHierarchyRank.Clear"/>
        /// <seealso cref="IAdversaryHierarchyRank.Clear"/>
        public void Clear()
        {
            // Leaves the rank vacant. Adversary reads null until GenerateReplacement,
            // ReplaceWithAdversary or QueueResurrection fills it.
            adversary = null;
        }

        /// <inheritdoc cref="IAdversaryHierarchyRank.PromoteTo(IAdversaryHierarchyRank, System.Collections.Generic.List{AdversaryTraitData})"/>
        /// <seealso cref="IAdversaryHierarchyRank.PromoteTo(IAdversaryHierarchyRank, System.Collections.Generic.List{AdversaryTraitData})"/>
        public void PromoteTo(AdversaryHierarchyRank newRank, System.Collections.Generic.List<AdversaryTraitData> newAdversaryTraits = null)
        {
            // The caller's trait list is emptied first, then passed to SetProgression with the new
            // rank's data. The adversary field is cleared only at the end because the steps before
            // it still use it. Afterwards this rank is vacant and the new rank holds the
            // adversary.
            newAdversaryTraits?.Clear();

            // Move this rank's adversary to the new rank
            newRank.adversary = adversary;
            // Update their progression based on the new rank
            adversary.SetProgression(newRank.adversaryRankData, newAdversaryTraits);
            // Refresh squad power (for modifiers)
            adversary.RefreshCurrentSquad();

            // Remove the reference to the adversary on this rank
            adversary = null;
        }

        /// <inheritdoc cref="IAdversaryHierarchyRank.GenerateReplacement"/>
        /// <seealso cref="IAdversaryHierarchyRank.GenerateReplacement"/>
        public void GenerateReplacement()
        {
            // Replacements are drawn from the rank's replacement adversaries, not from the
            // candidates used at construction.
            var adversaryID = adversaryRankData.replacementAdversaries.RandomElement();
            adversary = Game.GenerateAdversary(adversaryID, adversaryRankData.beginsRevealed);
            adversary.SetProgression(adversaryRankData);
            adversary.AddBadges(adversaryRankData.badges,
                adversaryRankData.generatedBadges, adversaryRankData.generatedBadgeCount);
            // Refresh squad power (for modifiers)
            adversary.RefreshCurrentSquad();
        }

        /// <inheritdoc cref="IAdversaryHierarchyRank.ReplaceWithAdversary(IAdversary)"/>
        /// <seealso cref="IAdversaryHierarchyRank.ReplaceWithAdversary(IAdversary)"/>
        public void ReplaceWithAdversary(Adversary adversary)
        {
            // The parameter shadows the field: this line stores it, and the rest act on the
            // incoming adversary. Its progression and badges are set from this rank's data, as for
            // a generated one.
            this.adversary = adversary;
            adversary.SetProgression(adversaryRankData);
            adversary.AddBadges(adversaryRankData.badges,
                adversaryRankData.generatedBadges, adversaryRankData.generatedBadgeCount);
            // Refresh squad power (for modifiers)
            adversary.RefreshCurrentSquad();
        }

        /// <inheritdoc cref="IAdversaryHierarchyRank.QueueResurrection(IAdversary)"/>
        /// <seealso cref="IAdversaryHierarchyRank.QueueResurrection(IAdversary)"/>
        public void QueueResurrection(Adversary adversary)
        {
            // Seats the adversary here first. Then it adds one extra badge drawn from the game's
            // resurrection badges (with no fixed badges), clears Killed and flags the rank. The
            // adversary is already seated while the flag waits for Resurrect.
            ReplaceWithAdversary(adversary);
            adversary.AddBadges(null, Game.Rules.adversaryResurrectionBadges, 1);
            adversary.Killed = false;
            pendingResurrection = true;
        }

        /// <inheritdoc cref="IAdversaryHierarchyRank.Resurrect"/>
        /// <seealso cref="IAdversaryHierarchyRank.Resurrect"/>
        public void Resurrect()
        {
            // Only clears the flag, because QueueResurrection has already done the rest.
            pendingResurrection = false;
        }
        #endregion
    }
}
