using System.Collections.Generic;

namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// A rank of the adversary hierarchy and the adversary holding it.
    /// </summary>
    public interface IAdversaryHierarchyRank
    {
        string ID { get; }
        string Name { get; }
        string Icon { get; }
        /// <summary>
        /// Null while the rank is vacant, after Clear or PromoteTo and before a replacement fills
        /// it.
        /// </summary>
        IAdversary Adversary { get; }
        bool Offscreen { get; }
        IReadOnlyList<IAdversaryHierarchyRank> Subordinates { get; }
        int HierarchyValue { get; }
        bool PendingResurrection { get; }
        bool HidePersonalityBadges { get; }
    }
}
