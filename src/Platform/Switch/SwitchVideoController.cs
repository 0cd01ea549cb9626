using UnityEngine;

namespace Peltetix.SRRW.Platform.Switch
{
    /// <summary>
    /// Plays the title screen videos on the Nintendo Switch build. This is a PC build: the title screen's
    /// VideoPlayers play the videos, and the component stays idle.
    /// </summary>
    public class SwitchVideoController : MonoBehaviour
    {
    }
}
