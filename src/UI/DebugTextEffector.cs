using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Debug UI component for testing visual effects
	/// </summary>
	public class DebugTextEffector : MonoBehaviour
	{
		#region Public Interface

        /// <summary>
        /// Target text mesh effector.
        /// </summary>
		public TextMeshEffector effector;

        #endregion Public Interface

        #region MonoBehaviour

        private void Update()
        {
	        // T flips the effector from its current IsEnabled. DebugAnimatingPanel also reads T,
	        // so both act if they are present together.
	        if (Input.GetKeyDown(KeyCode.T))
	        {
		        effector.SetEnabled(!effector.IsEnabled);
	        }
        }

        #endregion MonoBehaviour
    }
}
