/*
 * Scrolls a ScrollRect from directional input by setting its velocity. It shows the up, down, left
 * and right indicator panels only while the content overflows the viewport and is not already at
 * that edge. Init runs once on the first public call; it hooks the value-change listener so the
 * indicators follow every scroll, and it forces clamped movement.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI {
	public class NavigableScrollRect : GameMonoBehaviour {
		public ScrollRect scrollRect;
		public bool isInverted = false;
		public float scrollSpeed = 500;
		public bool resetPositionOnEnable = true;
		/// <summary>
		/// In ScrollRect normalized terms, (0,1) is the top-left position.
		/// </summary>
		public Vector2 resetPosition = new Vector2(0, 1);
		public bool AreScrollIndicatorsEnabled { get; private set; } = true;

		[Header("Scroll Indicators")]
		public AnimatingPanel upScrollIndicator;
		public AnimatingPanel downScrollIndicator;
		public AnimatingPanel leftScrollIndicator;
		public AnimatingPanel rightScrollIndicator;

		private bool isInitialized;

		private void Init() {
			if(isInitialized) {
				return;
			}

			scrollRect.onValueChanged.AddListener(OnValueChanged);
			scrollRect.movementType = ScrollRect.MovementType.Clamped;

			isInitialized = true;
		}

		private void OnEnable() {
			if(resetPositionOnEnable) {
				ResetScrollPosition();
			}
		}

		public void NavigateTowards(Vector2 direction) {
			Init();

			if(!isInverted) {
				// By default the input is negated, so an input of (0,1) sets the velocity to
				// (0,-scrollSpeed); with isInverted set, the input's sign is kept.
				direction = -direction;
			}

			scrollRect.velocity = direction * scrollSpeed;
		}

		public void ResetScrollPosition() {
			Init();

			scrollRect.normalizedPosition = resetPosition;

			UpdateScrollIndicators();
		}

		public void EnableScrollIndicators(bool doEnable) {
			Init();

			AreScrollIndicatorsEnabled = doEnable;

			UpdateScrollIndicators();
		}

		private void OnValueChanged(Vector2 delta) {
			UpdateScrollIndicators();
		}

		private void UpdateScrollIndicators() {
			// An edge counts as reached within 1% of the normalized range; for example, y above
			// 0.99 hides the up indicator.
			float threshold = 0.01f;
			bool isScrollable_V = scrollRect.content.rect.height > scrollRect.viewport.rect.height;
			bool isScrollable_H = scrollRect.content.rect.width > scrollRect.viewport.rect.width;

			if(upScrollIndicator != null) {
				upScrollIndicator.SetVisible(AreScrollIndicatorsEnabled & isScrollable_V && scrollRect.normalizedPosition.y < 1 - threshold);
			}

			if(downScrollIndicator != null) {
				downScrollIndicator.SetVisible(AreScrollIndicatorsEnabled & isScrollable_V && scrollRect.normalizedPosition.y > 0 + threshold);
			}

			if(leftScrollIndicator != null) {
				leftScrollIndicator.SetVisible(AreScrollIndicatorsEnabled & isScrollable_H && scrollRect.normalizedPosition.x > 0 + threshold);
			}

			if(rightScrollIndicator != null) {
				rightScrollIndicator.SetVisible(AreScrollIndicatorsEnabled & isScrollable_H && scrollRect.normalizedPosition.x < 1 - threshold);
			}
		}
	}
}
