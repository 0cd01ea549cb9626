// Stand-in for the Blend Modes asset's BlendModeEffect: a component keeping its settings; nothing is rendered.
using UnityEngine;

namespace BlendModes
{
    public class BlendModeEffect : MonoBehaviour
    {
        public bool Blur { get; set; }
        public bool UnifiedGrabEnabled { get; set; }
        public bool FramebufferEnabled { get; set; }
    }
}
