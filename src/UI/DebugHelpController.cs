using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Show and hide a debug help panel. Intended to be able to hover over an available UI element.
    /// </summary>
    public class DebugHelpController : MonoBehaviour
    {
        #region Inspector Variables

        [SerializeField]
        private GameObject popupRoot;

        [SerializeField]
        private GameObject openButton;

        #endregion Inspector Variables

        #region MonoBehaviour

        /// <summary>
        /// The popup always starts hidden and the open button shown, whatever their state in the
        /// scene.
        /// </summary>
        void Start()
        {
            // Set defaults.
            popupRoot.SetActive(false);
            openButton.SetActive(true);
        }

        void Update()
        {
            // Toggle state on key press.
            if (Input.GetKeyDown(KeyCode.F1))
            {
                // F1 has the same effect as calling ToggleState.
                ToggleState();
            }
        }

        #endregion MonoBehaviour

        #region Public Interface

        /// <summary>
        /// Toggle the visibility state of the help panel.
        /// </summary>
        public void ToggleState()
        {
            // Flips activeSelf rather than activeInHierarchy, so the toggle follows the popup's
            // own flag even under an inactive parent.
            popupRoot.SetActive(!popupRoot.activeSelf);
        }

        #endregion Public Interface
    }
}
