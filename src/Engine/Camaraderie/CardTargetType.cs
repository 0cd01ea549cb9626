namespace Peltetix.SRRW.Engine.Camaraderie
{
  /// <summary>
  /// Whom a camaraderie card may target; read from the card data's targetType string.
  /// </summary>
  public enum CardTargetType
  {
    /// <summary>
    /// Zero value, so an unset CardTargetType field means Self.
    /// </summary>
    Self,
    Any,
    AnyOther,
    All,
    AllOther,
    ID
  }
}
