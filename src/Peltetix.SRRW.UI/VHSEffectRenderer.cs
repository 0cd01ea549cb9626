using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// The VHS distortion drawn over the UI camera while combat is fast-forwarded: the camera controller
    /// turns it on and off through <c>enabled</c>.
    /// </summary>
    public class VHSEffectRenderer : MonoBehaviour
    {
    }
}
