/*
 * Kinds of collision shape, numbered 0 to 3 from Rectangle to Polyline.
 */
namespace SuperTiled2Unity
{
  public enum CollisionShapeType
  {
    Rectangle = 0,
    Ellipse = 1,
    Polygon = 2,
    Polyline = 3
  }
}
