/*
 * Input listener for the tutorial takeover, adding nothing to BasicUIInputListener.
 */
namespace Peltetix.SRRW.UI
{
    public class TutorialTakeoverInputListener : BasicUIInputListener
    {
    }
}
