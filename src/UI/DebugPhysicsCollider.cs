/*
 * Logs its enable, disable and trigger events, and sends task-point enter and exit messages to any
 * collider that touches its trigger.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Physics collider for testing interaction with the physics listener script.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public class DebugPhysicsCollider : GameMonoBehaviour
    {
        private void OnEnable()
        {
            Debug.Log("Collider Enabled");
        }

        private void OnDisable()
        {
            Debug.Log("Collider Disabled");
        }

        private void OnTriggerEnter(Collider other)
        {
            Debug.Log("Collider OnTriggerEnter");
            // SendMessage calls methods with this name on the other GameObject's components;
            // DontRequireReceiver stops objects without one from raising an error.
            other.SendMessage("OnEnterTaskPoint", this, SendMessageOptions.DontRequireReceiver);
        }

        private void OnTriggerExit(Collider other)
        {
            Debug.Log("Collider OnTriggerExit");
            other.SendMessage("OnExitTaskPoint", this, SendMessageOptions.DontRequireReceiver);
        }
    }
}
