/*
 * Receives the enter and exit messages sent by DebugPhysicsCollider and logs them, along with its
 * own enable and disable. The Rigidbody requirement matters because Unity raises trigger events
 * only when at least one of the two colliders has a Rigidbody.
 */
using DG.Tweening;
using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Collider listener object for testing the physics collider trigger message calls.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    [RequireComponent(typeof(Rigidbody))]
    public class DebugPhysicsColliderListener : GameMonoBehaviour
    {
        private void OnEnable()
        {
            Debug.Log("Listener Enabled");
        }

        private void OnDisable()
        {
            Debug.Log("Listener Disabled");
        }

        private void OnEnterTaskPoint(DebugPhysicsCollider other)
        {
            Debug.Log("Listener received ENTER message");
        }

        private void OnExitTaskPoint(DebugPhysicsCollider other)
        {
            Debug.Log("Listener received EXIT message");
        }
    }
}
