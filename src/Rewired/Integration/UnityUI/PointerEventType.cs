/*
 * Tells mouse pointer events from touch events; Mouse is the zero default.
 */
namespace Rewired.Integration.UnityUI
{
  public enum PointerEventType
  {
    Mouse = 0,
    Touch = 1
  }
}
