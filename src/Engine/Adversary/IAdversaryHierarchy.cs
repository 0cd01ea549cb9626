using System.Collections.Generic;

namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// The adversary hierarchy (its ranks and the promotions pending after a mission), as the rest of the game sees it.
    /// </summary>
    public interface IAdversaryHierarchy
    {
        IAdversaryHierarchyRank TopRank { get; }
        CascadeType PendingCascade { get; }

        IAdversaryHierarchyRank GetRank(string id);
        IAdversaryHierarchyRank GetPlayerKillerRank();
        /// <summary>
        /// Returns the changes as a read-only list and passes one adversary back through the out
        /// parameter.
        /// </summary>
        IReadOnlyList<IAdversaryHierarchyDelta> Cascade(out Adversary mainAdversary);
    }
}
