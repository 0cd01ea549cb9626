namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// The cascade of promotions the <see cref="AdversaryHierarchy"/> has pending after a mission.
    /// </summary>
    public enum CascadeType
    {
        /// <summary>
        /// None means the hierarchy has no cascade pending after a mission.
        /// </summary>
        None,
        Victory,
        Defeat,
        Death,
        Resurrection
    }
}
