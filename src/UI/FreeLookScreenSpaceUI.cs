/*
 * Turns the mouse position into a free-look input vector measured from the screen centre. Inside a
 * circular or rectangular dead zone the input is zero. Outside it, the result grows with distance
 * when easing is on, or becomes a unit direction when easing is off. The panel also carries a
 * mouse back button, whose "UIBack" input icon Init configures; the public members run Init
 * lazily.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class FreeLookScreenSpaceUI : AnimatingPanel
	{
		[Header("Free Look Screen Space UI")]
		[SerializeField] bool useEasing = true;
		/// <summary>
		/// This is a fraction of half the screen height and is used only by the circle method.
		/// </summary>
		[Range(0, 1)][SerializeField] float deadZoneRadius = 0.5f;
		/// <summary>
		/// These are fractions of half the screen width and half the screen height, used by the
		/// rectangle method.
		/// </summary>
		[SerializeField] Vector2 deadZoneRectangle = new Vector2(0.5f, 0.5f);
		[SerializeField] NavigableButton mouseBackButton;
		/// <summary>
		/// When true, a mouse outside the screen bounds gives zero input for either dead zone type.
		/// </summary>
		[SerializeField] bool ignoreOffscreenValues = false;

		/// <summary>
		/// The back button used with the mouse.
		/// </summary>
		public NavigableButton MouseBackButton => mouseBackButton;

		/// <inheritdoc/>
		protected override void Init()
		{
			mouseBackButton.ConfigureInputIcon(MapController.InputListener, "UIBack");

			base.Init();
		}

		/// <summary>
		/// Calculates a mouse input value for this panel.
		/// </summary>
		/// <returns> A Vector2 representing the mouse input value for this panel. </returns>
		public Vector2 GetMouseHoverInput(DeadZoneType type)
		{
			if (!isInitialized)
				Init();

			if (ignoreOffscreenValues && IsMouseOffscreen())
				return Vector2.zero;

			switch (type)
			{
				case DeadZoneType.Circle:
					return GetMouseHoverInputCircleDeadZoneMethod();
				case DeadZoneType.Rectangle:
					return GetMouseHoverInputRectangleDeadZoneMethod();
				default:
					// Any value other than the two defined dead zone types gives zero.
					return Vector2.zero;
			}
		}

		/// <summary>
		/// Changes the back button text.
		/// </summary>
		/// <param name="text">The new text.</param>
		public void SetBackButtonText(string text)
		{
			if (!isInitialized)
				Init();

			mouseBackButton.SetText(text);
		}

		/// <summary>
		/// Show or hide the back button.
		/// </summary>
		/// <param name="doShow">Show the back button.</param>
		public void ShowBackButton(bool doShow)
		{
			if (!isInitialized)
				Init();

			mouseBackButton.SetVisible(doShow);
		}

		Vector2 GetMouseHoverInputCircleDeadZoneMethod()
		{
			Vector3 mousePosition = Input.mousePosition;
			// Example: with a screen height of 1080 and a radius of 0.5, the reference is 540 and
			// the dead zone is 270 px. The squared distance is compared against 72900, which
			// avoids a square root.
			Vector3 deadZoneCenter = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f);
			float referenceMeasurement = Screen.height * 0.5f;
			float deadZoneMagnitude = deadZoneRadius * referenceMeasurement * deadZoneRadius * referenceMeasurement;

			Vector3 relativeMousePosition = mousePosition - deadZoneCenter;

			if (relativeMousePosition.sqrMagnitude < deadZoneMagnitude)
				return Vector2.zero;

			// The dead zone radius is subtracted along the mouse direction, so the output starts
			// at 0 on the dead zone edge. In the example, a point 540 px above the centre gives
			// (540 - 270) / 270 = 1. Because the scale uses height, a point 960 px to the side on
			// a 1920-wide screen gives about 2.56.
			float maxRadius = (1 - deadZoneRadius) * referenceMeasurement;
			relativeMousePosition -= relativeMousePosition.normalized * deadZoneRadius * referenceMeasurement;

			if (useEasing)
			{
				return relativeMousePosition / maxRadius;
			}
			else
			{
				// alternatively, normalizing the input will make any value beyond the threshold result in a -1 or 1
				return relativeMousePosition.normalized;
			}
		}

		Vector2 GetMouseHoverInputRectangleDeadZoneMethod()
		{
			Vector3 mousePosition = Input.mousePosition;
			Vector2 deadZoneCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

			// Example: on a 1920x1080 screen with a rectangle of 0.5 by 0.5, the centre is
			// 960,540, x runs from 480 to 1440 and y runs from 270 to 810.
			float deadZoneMinX = deadZoneCenter.x - deadZoneRectangle.x * deadZoneCenter.x;
			float deadZoneMinY = deadZoneCenter.y - deadZoneRectangle.y * deadZoneCenter.y;
			float deadZoneMaxX = deadZoneCenter.x + deadZoneRectangle.x * deadZoneCenter.x;
			float deadZoneMaxY = deadZoneCenter.y + deadZoneRectangle.y * deadZoneCenter.y;

			if (mousePosition.x >= deadZoneMinX && mousePosition.x <= deadZoneMaxX &&
				mousePosition.y >= deadZoneMinY && mousePosition.y <= deadZoneMaxY)
				return Vector2.zero;

			// The outer range is the margin beyond the max edge; in the example it is 1920 - 1440
			// = 480. The left side reuses it, which matches only because the dead zone is centred.
			float maxRadiusX = Screen.width - deadZoneMaxX;
			float maxRadiusY = Screen.height - deadZoneMaxY;
			float normalizedValueX = 0;
			float normalizedValueY = 0;

			// In the example, x = 1680 gives (1680 - 1440) / 480 = 0.5 and x = 240 gives -(480 -
			// 240) / 480 = -0.5. When x is inside the dead band, the point is outside on y, and x
			// is measured from the centre instead: x = 1200 gives 240 / 960 = 0.25.
			if (mousePosition.x < deadZoneMinX)
				normalizedValueX = -(maxRadiusX - mousePosition.x) / maxRadiusX;
			else if (mousePosition.x > deadZoneMaxX)
				normalizedValueX = (mousePosition.x - deadZoneMaxX) / maxRadiusX;
			else if (mousePosition.x < deadZoneCenter.x)
				normalizedValueX = -(deadZoneCenter.x - mousePosition.x) / deadZoneCenter.x;
			else if (mousePosition.x > deadZoneCenter.x)
				normalizedValueX = (mousePosition.x - deadZoneCenter.x) / deadZoneCenter.x;

			if (mousePosition.y < deadZoneMinY)
				normalizedValueY = -(maxRadiusY - mousePosition.y) / maxRadiusY;
			else if (mousePosition.y > deadZoneMaxY)
				normalizedValueY = (mousePosition.y - deadZoneMaxY) / maxRadiusY;
			else if (mousePosition.y < deadZoneCenter.y)
				normalizedValueY = -(deadZoneCenter.y - mousePosition.y) / deadZoneCenter.y;
			else if (mousePosition.y > deadZoneCenter.y)
				normalizedValueY = (mousePosition.y - deadZoneCenter.y) / deadZoneCenter.y;

			// With easing on, each axis keeps its own value in roughly -1..1. With easing off, the
			// result is scaled to unit length.
			if (useEasing)
				return new Vector2(normalizedValueX, normalizedValueY);
			else
				return new Vector2(normalizedValueX, normalizedValueY).normalized;
		}

		/// <summary>
		/// Checks the mouse position's bounds.
		/// </summary>
		/// <returns> A bool representing whether the mouse has moved offscreen. </returns>
		bool IsMouseOffscreen()
		{
			Vector3 mousePosition = Input.mousePosition;

			// The edges themselves count as on screen; only values strictly beyond 0 or the screen
			// size are offscreen.
			if (mousePosition.x > Screen.width || mousePosition.x < 0 ||
				mousePosition.y > Screen.height || mousePosition.y < 0)
				return true;

			return false;
		}

		/// <summary>
		/// Chooses which dead zone method GetMouseHoverInput uses.
		/// </summary>
		public enum DeadZoneType
		{
			Circle,
			Rectangle
		}
	}
}
