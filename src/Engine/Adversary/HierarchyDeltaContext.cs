namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// What caused an <see cref="AdversaryHierarchyDelta"/>.
    /// </summary>
    public enum HierarchyDeltaContext
    {
        /// <summary>
        /// None marks a delta with no recorded cause.
        /// </summary>
        None,
        Mission,
        Victory,
        Defeat,
        Death,
        Resurrection
    }
}
