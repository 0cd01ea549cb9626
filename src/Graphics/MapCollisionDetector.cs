/*
 * Starts a SuperObject's collision animation when a collider enters and stops it when it exits.
 */
using SuperTiled2Unity;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    public class MapCollisionDetector : MonoBehaviour
    {
        private void OnSuperColliderEnter(SuperObject superObject)
        {
            superObject.PlayCollisionAnimation();
        }

        private void OnSuperColliderExit(SuperObject superObject)
        {
            superObject.StopCollisionAnimation();
        }
    }
}
