/*
 * Drives a radial menu. Each frame it turns a pivot toward the mouse or the stored joystick input
 * and stretches an arm along that heading. At most once per raycastFrequency seconds, it casts a
 * 2D physics ray from the pivot to decide which child radial button to highlight. Setting State to
 * Disabled turns this component off, which stops Update, and clears the highlights. Buttons are
 * gathered from the children in Awake or when RefreshButtonList is called.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI {
	public class NavigableRadialButtonGroup : MonoBehaviour {
		public NavigationState State {
			get {
				return state;
			}
			set {
				state = value;

				if(state == NavigationState.Disabled) {
					enabled = false;
					UnhighlightAllButtons();
				} else {
					enabled = true;
				}
			}
		}

		[Header("Canvas Details")]
		[SerializeField]
		private Canvas canvas;
		[SerializeField]
		private UnityEngine.UI.CanvasScaler canvasScaler;

		[Header("Radial Arm")]
		[SerializeField]
		private RectTransform radialPivot;
		[SerializeField]
		private RectTransform radialArm;
		/// <summary>
		/// A negative value means the mouse-driven arm is not clamped.
		/// </summary>
		[SerializeField]
		private float maxArmDistanceMouse = -1;
		[SerializeField]
		private float maxArmDistanceJoystick = -1;
		[Tooltip("A raycast will be performed at this frequency (specified in seconds)")]
		[SerializeField]
		private float raycastFrequency = 0.1f;

		private RaycastHit2D[] raycastResults = new RaycastHit2D[1];
		private NavigationState state;
		private List<NavigableRadialButton> buttons;
		private NavigableRadialButton currentHighlightedButton = null;
		private Vector2 joystickInput;
		private float lastRaycastTime = 0;

		private void Awake() {
			RefreshButtonList();
		}

		private void Update() {
			Vector3 mouseToPivotVector = Vector3.zero;
			// Converts screen pixels into canvas reference units; a reference height of 1080 on a
			// 2160-pixel screen gives 0.5.
			float invScreenScale = canvasScaler.referenceResolution.y / Screen.height;
			float raycastDistance = 0;
			if(State == NavigationState.MouseNavigation) {
				Vector3 screenToPivot = canvas.worldCamera.WorldToScreenPoint(radialPivot.position);
				// Uses the mouse's own z so that the offset lies in the screen plane.
				mouseToPivotVector = (Input.mousePosition - new Vector3(screenToPivot.x, screenToPivot.y, Input.mousePosition.z));
				float angle = Mathf.Atan2(mouseToPivotVector.y, mouseToPivotVector.x) * Mathf.Rad2Deg;
				radialPivot.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
				float armDistance = mouseToPivotVector.magnitude * invScreenScale;
				if(maxArmDistanceMouse >= 0 && armDistance > maxArmDistanceMouse) {
					armDistance = maxArmDistanceMouse;
				}
				radialArm.sizeDelta = new Vector2(armDistance, radialArm.sizeDelta.y);

				raycastDistance = mouseToPivotVector.magnitude / canvas.referencePixelsPerUnit;
			} else if(State == NavigationState.JoystickNavigation) {
				float invCanvasScale = 1 / canvas.referencePixelsPerUnit / invScreenScale;
				Vector3 joystickToPivotVector = new Vector3(joystickInput.x, joystickInput.y, radialPivot.position.z);
				Vector3 pivotPosition = radialPivot.position;
				// The pivot position is added and then subtracted, so the direction is the
				// joystick vector itself.
				mouseToPivotVector = pivotPosition + joystickToPivotVector - pivotPosition;
				float angle = Mathf.Atan2(mouseToPivotVector.y, mouseToPivotVector.x) * Mathf.Rad2Deg;
				radialPivot.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
				// Deflection is capped at 1, so full tilt gives an arm length of
				// maxArmDistanceJoystick.
				Vector3 clampedMouseToPivotVector = Vector3.ClampMagnitude(mouseToPivotVector, 1f);
				float armDistance = clampedMouseToPivotVector.magnitude * maxArmDistanceJoystick;
				radialArm.sizeDelta = new Vector2(armDistance, radialArm.sizeDelta.y);

				raycastDistance = armDistance * invCanvasScale;
			}

			// Only the raycast is throttled; the pivot and arm still update every frame.
			if(Time.time - lastRaycastTime >= raycastFrequency) {
				bool isButtonHovered = false;
				for(int i = 0, count = buttons.Count; i < count; i++) {
					// Only the first hit is stored, and a button counts as hovered when that hit's
					// transform is the button's Transform.
					if(Physics2D.RaycastNonAlloc(radialPivot.position, mouseToPivotVector, raycastResults, raycastDistance) > 0 && raycastResults[0].transform == buttons[i].Transform) {
						isButtonHovered = true;
						if(currentHighlightedButton != buttons[i]) {
							if(currentHighlightedButton != null) {
								currentHighlightedButton.Highlight(false);
							}
							currentHighlightedButton = buttons[i];
							currentHighlightedButton.Highlight(true);
							break;
						}
					}
				}

				// If nothing is under the ray, drop the highlight.
				if(isButtonHovered == false && currentHighlightedButton != null) {
					currentHighlightedButton.Highlight(false);
					currentHighlightedButton = null;
				}

				lastRaycastTime = Time.time;
			}
		}

		public void RefreshButtonList() {
			buttons = new List<NavigableRadialButton>();
			gameObject.GetComponentsInChildren(true, buttons);
		}

		public void UnhighlightAllButtons() {
			for(int i = 0, count = buttons.Count; i < count; i++) {
				buttons[i].Highlight(false);
			}
			currentHighlightedButton = null;
		}

		public void UpdateJoystickInput(Vector2 input) {
			joystickInput = input;
		}

		public bool SelectHighlightedButton() {
			// A disabled button can stay highlighted but cannot be selected.
			if(currentHighlightedButton != null && currentHighlightedButton.IsEnabled) {
				currentHighlightedButton.Select(true);
				return true;
			}
			return false;
		}

		public enum NavigationState {
			Disabled,
			MouseNavigation,
			JoystickNavigation
		}
	}
}
