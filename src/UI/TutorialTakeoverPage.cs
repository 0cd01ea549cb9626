/*
 * Animating panel type for a tutorial takeover page, with no members of its own.
 */
namespace Peltetix.SRRW.UI
{
    public class TutorialTakeoverPage : AnimatingPanel
    {
    }
}
