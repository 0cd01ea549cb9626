/*
 * Picks the X or Y axis; X is the zero default.
 */
namespace SuperTiled2Unity
{
  public enum StaggerAxis
  {
    X = 0,
    Y = 1
  }
}
