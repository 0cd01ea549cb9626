/*
 * Four render orders numbered 0 to 3, with Right_Down as the zero default.
 */
namespace SuperTiled2Unity
{
  public enum MapRenderOrder
  {
    Right_Down = 0,
    Right_Up = 1,
    Left_Down = 2,
    Left_Up = 3
  }
}
