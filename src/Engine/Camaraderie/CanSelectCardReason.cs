namespace Peltetix.SRRW.Engine.Camaraderie
{
  /// <summary>
  /// Whether a card in hand can be selected, and if not, why (its name is part of the UI string key).
  /// </summary>
  public enum CanSelectCardReason
  {
    /// <summary>
    /// First member, so a default-initialized value reads as CanSelect.
    /// </summary>
    CanSelect,
    CannotSelect,
    NotEnoughResources,
    NoValidTarget,
    ClientDisallows,
    BlockedByOtherCard
  }
}
