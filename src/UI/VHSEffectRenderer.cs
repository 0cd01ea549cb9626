// Stand-in for the UI camera's VHS (fast-forward) image effect: a renderer, not rebuilt; it keeps whether it is enabled.
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Adds no members of its own; it has only what MonoBehaviour provides, such as enabled.
    /// </summary>
    public class VHSEffectRenderer : MonoBehaviour
    {
    }
}
