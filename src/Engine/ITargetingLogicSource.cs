namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// Something mission logic and events can be targeted from (a map task or a squad):
    /// it tells the map area the targeting starts from.
    /// </summary>
    public interface ITargetingLogicSource
    {
        /// <summary>
        /// The area that proximity searches start from when targeting logic picks areas, doors or
        /// tasks.
        /// </summary>
        Map.MapArea GetArea();
    }
}
