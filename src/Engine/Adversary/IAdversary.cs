using System.Collections.Generic;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// An adversary of the hierarchy, as the rest of the game sees it.
    /// </summary>
    public interface IAdversary
    {
        string ID { get; }
        AdversaryData AdversaryData { get; }
        string FirstName { get; }
        string LastName { get; }
        string FullName { get; }
        string Bio { get; }
        /// <summary>
        /// Can be null. The text formatter checks it before reading the rank name.
        /// </summary>
        IAdversaryHierarchyRank Rank { get; }
        int HierarchyStage { get; }
        bool Revealed { get; }
        /// <summary>
        /// Cleared again when a rank queues a resurrection for this adversary.
        /// </summary>
        bool Killed { get; }
        IEnumerable<AdversaryBadgeData> Badges { get; }

        Squad GetCurrentSquad(bool useActiveSquadIfAvailable = false);
    }
}
