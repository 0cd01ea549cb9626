/*
 * Picks even or odd; Even is the zero default.
 */
namespace SuperTiled2Unity
{
  public enum StaggerIndex
  {
    Even = 0,
    Odd = 1
  }
}
