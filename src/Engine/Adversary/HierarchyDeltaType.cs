namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// The kind of structural change an <see cref="AdversaryHierarchyDelta"/> makes to the hierarchy.
    /// </summary>
    public enum HierarchyDeltaType
    {
        /// <summary>
        /// A delta holds exactly one of these kinds, read through its Type.
        /// </summary>
        Spawn,
        Promote,
        Reveal,
        Kill,
        Delete,
        Trait,
        Chatter
    }
}
