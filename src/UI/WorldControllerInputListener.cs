/*
 * Adds nothing to BasicUIInputListener and exists only as a distinct type.
 */
namespace Peltetix.SRRW.UI
{
    public class WorldControllerInputListener : BasicUIInputListener
    {
    }
}
