using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Manages the camera for the active <see cref="MapController"/>.
	/// </summary>
	public class MapCameraController : GameMonoBehaviour
	{
		[SerializeField] Camera targetCamera;
		[SerializeField] Transform cachedTransform;
		[SerializeField] CameraOrthoController orthoController;

		/// <summary>
		/// The actual Unity <see cref="Camera"/>
		/// </summary>
		public Camera Camera { get { return targetCamera; } }
		/// <summary>
		/// Gets or sets the position of the camera.
		/// </summary>
		public Vector2 Position
		{
			get { return cachedTransform.position; }
			set
			{
				// A NaN component leaves the camera where it is.
				if (float.IsNaN(value.x) || float.IsNaN(value.y))
				{
					// abort due to faulty input
					return;
				}
				// Only x and y change. The camera keeps its depth.
				cachedTransform.position = new Vector3(value.x, value.y, cachedTransform.position.z);
			}
		}

		/// <summary>
		/// Enables or disables the <see cref="Camera"/> attached.
		/// </summary>
		/// <param name="active">Enable or disable the camera?</param>
		public void ToggleCamera(bool active)
		{
			targetCamera.enabled = active;
		}

		/// <summary>
		/// Changes the camera zoom; camera zoom starts out at 1.
		/// </summary>
		/// <param name="amount">The target camera zoom.</param>
		/// <param name="time">Time to take to move the camera.</param>
		public void SetZoom(float amount, float time)
		{
			// The ortho controller is disabled so it does not override the tween. Snapping to
			// TargetOrthoSize first makes amount relative to it: 0.5 with a target of 10 tweens to
			// 5.
			orthoController.enabled = false;
			targetCamera.orthographicSize = orthoController.TargetOrthoSize;
			targetCamera.DOOrthoSize(orthoController.TargetOrthoSize * amount, time).SetUpdate(UpdateType.Late).SetEase(Ease.InSine);
		}

		public void RevertZoom(float time)
		{
			// The zoom is tweened back to the controller's target size, and the controller is
			// re-enabled at once rather than when the tween ends.
			targetCamera.DOOrthoSize(orthoController.TargetOrthoSize, time).SetUpdate(UpdateType.Late).SetEase(Ease.OutSine);
			orthoController.enabled = true;
		}
	}
}
