/*
 * Input listener for the mission complete screen, adding nothing to BasicUIInputListener.
 */
namespace Peltetix.SRRW.UI
{
    public class MissionCompleteInputListener : BasicUIInputListener
    {
        
    }
}
