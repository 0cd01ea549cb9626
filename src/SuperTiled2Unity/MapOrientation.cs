/*
 * Map layout kinds numbered 0 to 3, with Orthogonal as the zero default.
 */
namespace SuperTiled2Unity
{
  public enum MapOrientation
  {
    Orthogonal = 0,
    Isometric = 1,
    Staggered = 2,
    Hexagonal = 3
  }
}
