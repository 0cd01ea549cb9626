namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Which map interactable the player interacts with first when several are in reach
    /// (higher wins; the values of MapInteractor's INTERACTABLE_PRIORITY_* constants).
    /// </summary>
    public enum MapInteractorPriority
    {
        /// <summary>
        /// Bound to MapInteractor's constants, so these values and IPlayerInteractable.Priority
        /// cannot drift apart.
        /// </summary>
        Task = MapInteractor.INTERACTABLE_PRIORITY_TASK,
        Door = MapInteractor.INTERACTABLE_PRIORITY_DOOR,
        Squad = MapInteractor.INTERACTABLE_PRIORITY_SQUAD,
        Merchant = MapInteractor.INTERACTABLE_PRIORITY_MERCHANT
    }
}
