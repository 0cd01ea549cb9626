/*
 * Declares a component type that adds no members of its own.
 */
namespace Peltetix.SRRW.UI
{
    public class CamaraderieUnitReactionPanelsController : GameMonoBehaviour
    {

    }
}
