using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// A map decoration played by the MapAnimationSequenceController of the sequence it names when the sequence sweeps over it.
    /// </summary>
    public class MapAnimationSequenceTarget : MonoBehaviour
    {
        /// <summary>
        /// All targets with the same name share one controller, which MapComposition.Load creates.
        /// </summary>
        public string animationSequenceName;

        public void Play()
        {
            // Restarts every MapAnimation on this object and its children, so a replay starts them
            // over.
            foreach (var mapAnimation in GetComponentsInChildren<MapAnimation>())
            {
                mapAnimation.Restart();
            }
        }
    }
}
