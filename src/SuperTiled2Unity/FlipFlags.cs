/*
 * Tile flip bits, Diagonal 1, Vertical 2 and Horizontal 4, combine with OR.
 */
namespace SuperTiled2Unity
{
  public enum FlipFlags
  {
    None = 0,
    Diagonal = 1,
    Vertical = 2,
    Horizontal = 4,

    /// <summary>
    /// Each alias marks its set bits by position as D, V, H, so DV_ is 1 | 2 = 3 and DVH is 7.
    /// </summary>
    D__ = Diagonal,
    DV_ = Diagonal | Vertical,
    D_H = Diagonal | Horizontal,
    DVH = Diagonal | Vertical | Horizontal,
    _V_ = Vertical,
    _VH = Vertical | Horizontal,
    __H = Horizontal
  }
}
