// Stand-in for SuperTiled2Unity's SuperObject (a Tiled map object): the shared camera transform and the collision animation switch.
using UnityEngine;

namespace SuperTiled2Unity
{
    public class SuperObject : MonoBehaviour
    {
        public static Transform cameraTransform;
        public bool IsPlayingCollisionAnimation { get; private set; }
        public void PlayCollisionAnimation() => IsPlayingCollisionAnimation = true;
        public void StopCollisionAnimation() => IsPlayingCollisionAnimation = false;
    }
}
