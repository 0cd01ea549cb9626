/*
 * Adds no members of its own; the options states use its inherited input events and flags.
 */
namespace Peltetix.SRRW.UI
{
    public class OptionsInputListener : BasicUIInputListener
    {

    }
}
