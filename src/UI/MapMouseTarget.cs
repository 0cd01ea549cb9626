/*
 * Adds nothing to AnimatingPanel; all behaviour comes from the base class.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapMouseTarget : AnimatingPanel
    {
    }
}
