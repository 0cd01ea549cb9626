using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// A structural change to the adversary hierarchy, as shown to the player.
    /// </summary>
    public interface IAdversaryHierarchyDelta
    {
        /// <summary>
        /// Type says what changed and Context says why. The remaining members describe the change
        /// for display.
        /// </summary>
        HierarchyDeltaType Type { get; }
        HierarchyDeltaContext Context { get; }
        IAdversary Adversary { get; }
        IAdversaryHierarchyRank Rank { get; }
        IAdversaryHierarchyRank Other { get; }
        IAdversaryChatter Chatter { get; }
        EventStage Cutscene { get; }
        bool Important { get; }
        AdversaryTraitData Trait { get; }
    }
}
