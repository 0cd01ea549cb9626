/*
 * Turns the mission-selection camera rig to face points in space and plays a field-of-view warp.
 * SnapTo turns instantly, and MoveTo tweens the rotation at moveSpeed as a speed-based tween, so
 * larger turns take longer. IsMoving reports whether that tween is still playing. Warp zooms to a
 * start field of view, then to an end field of view, in sequence.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class MissionSelectionSpaceCamera : GameMonoBehaviour
	{
		[SerializeField]
		private Transform localTransform = null;
		[SerializeField]
		private Camera targetCamera = null;
		[SerializeField]
		private float moveSpeed = 0f;
		[SerializeField]
		private float warpStartFOV = 0f;
		[SerializeField]
		private float warpStartTime = 0f;
		[SerializeField]
		private float warpEndFOV = 0f;
		[SerializeField]
		private float warpEndTime = 0f;
		[Header("Testing")]
		[SerializeField]
		private Transform testPoint = null;
		[SerializeField][InspectorButton ("TestMove", true)]
		private bool testMove = false;
		[SerializeField][InspectorButton ("Warp", true)]
		private bool testWarp = false;

		private Tweener moveTween = null;

		public bool IsMoving => moveTween != null && moveTween.IsPlaying();

		public void SnapTo(Vector3 position)
		{
			localTransform.DOKill();
            // Killing the transform's tweens first stops any MoveTo still rotating, which would
            // otherwise override the snap.
            localTransform.LookAt(position);
		}

		public void MoveTo(Vector3 position)
		{
			localTransform.DOKill();
			// Replaces moveTween with the new tween; the old one was just killed, so IsMoving
			// tracks only the latest move.
			moveTween = localTransform.DOLookAt(position, moveSpeed, AxisConstraint.None, null).SetEase(Ease.InOutSine).SetSpeedBased(true);
		}

		public void Warp()
		{
			Sequence warpSequence = DOTween.Sequence();
			warpSequence.Append(targetCamera.DOFieldOfView(warpStartFOV, warpStartTime).SetEase(Ease.InSine));
			warpSequence.Append(targetCamera.DOFieldOfView(warpEndFOV, warpEndTime).SetEase(Ease.OutSine));
			warpSequence.Play();
		}

		private void TestMove()
		{
			MoveTo(testPoint.position);
		}
	}
}
