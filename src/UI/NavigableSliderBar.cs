/*
 * A navigable button that holds an integer between minValue and maxValue. It shows the value as an
 * image fill, a text readout, min and max labels, and panels tied to specific values. Changes come
 * from left/right navigation, the attached increment and decrement buttons, or the two setters.
 * Each change records the old value, assigns CurrentFill (whose setter clamps and refreshes the
 * display), adjusts the fill image, and then raises events through SendEvents.
 */
using System;
using System.Collections.Generic;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI {
	public class NavigableSliderBar : NavigableButton {
		/// <summary>
		/// Handlers start as empty lambdas, so the events can be raised without a null check.
		/// </summary>
		public event Action<float> OnSliderChangedNormalized = (a) => { };
		public event Action<float> OnSliderChangedNormalizedDelta = (a) => { };
		public event Action<int> OnSliderChanged = (a) => { };
		public event Action<int> OnSliderChangedDelta = (a) => { };
		public event Action OnSliderReachedMinValue = () => { };
		public event Action OnSliderReachedMaxValue = () => { };

		public enum VisualOrientation {
			LeftNegativeRightPositive,
			LeftPositiveRightNegative
		}

		public VisualOrientation Orientation { get { return orientation; } }
		public int MinValue { get { return minValue; } }
		public int MaxValue { get { return maxValue; } }
		public int DefaultIncrementAmount {
			get {
				return defaultIncrementAmount;
			}
			set {
				defaultIncrementAmount = Mathf.Max(1, value);
			}
		}
		/// <summary>
		/// One step as a fraction of the range; a step of 5 over 0 to 100 gives 0.05.
		/// </summary>
		public float DefaultIncrementAmountNormalized { get { return defaultIncrementAmount / ((float)maxValue - (float)minValue); } }
		public float CurrentFillNormalized { get { return fillBar.fillAmount; } }
		public int CurrentFill {
			get {
				return currentFill;
			}
			set {
				// The refresh calls run on every assignment, including one that clamps back to the
				// same value, so the move audio still plays at a bound.
				currentFill = Mathf.Clamp(value, minValue, maxValue);
				UpdateLabelsAndButtons();
				UpdateValueText();
				PlayAudio();
				EnableObjectsForCurrentValue();
			}
		}

		[Header("Navigable Slider Bar")]
		[SerializeField]
		private VisualOrientation orientation;
		[SerializeField]
		private int maxValue = 100;
		[SerializeField]
		private int defaultIncrementAmount = 1;
		[SerializeField]
		private Image fillBar;
		[SerializeField]
		private TextMeshProUGUI fillValueText;
		[SerializeField]
		private NavigableButton incrementButton;
		[SerializeField]
		private NavigableButton decrementButton;
		[SerializeField]
		private int minValue;
		[SerializeField]
		private bool hideValueDisplayOnMinMax;
		[SerializeField]
		private GameObject maxValueLabel;
		[SerializeField]
		private GameObject minValueLabel;
		[SerializeField]
		private AudioClip sliderMoveAudio;
		[SerializeField]
		private List<SliderBarValueAnimatingPanelPair> valueGameObjectPairs;

		private int currentFill;

		protected override void Init() {
			// Raises maxValue to minValue if the range is inverted, then starts the slider full.
			maxValue = Mathf.Max(minValue, maxValue);
			defaultIncrementAmount = Mathf.Max(1, defaultIncrementAmount);
			currentFill = maxValue;
			fillBar.fillAmount = 1;
			if(fillValueText != null) {
				fillValueText.text = Tools.GetPooledStringFromInt(maxValue);
			}

			incrementButton.OnSelected += OnIncrementButtonSelected;
			decrementButton.OnSelected += OnDecrementButtonSelected;
			base.Init();
		}

		public bool NavigateTowards(Vector2 direction) {
			// Accepts only directions within 45 degrees of pure left or right. For example,
			// normalized (2,1) has a dot of about 0.894 and is accepted, while (1,2) has about
			// 0.447 and is rejected.
			float coneAngle = Mathf.Cos(Mathf.Deg2Rad * 45);
			direction = direction.normalized;
			Vector2 validDirection = Vector2.zero;
			if(orientation == VisualOrientation.LeftNegativeRightPositive || orientation == VisualOrientation.LeftPositiveRightNegative) {
				validDirection = direction.x < 0 ? Vector2.left : Vector2.right;
			}

			if(Vector2.Dot(validDirection, direction) > coneAngle) {
				if(orientation == VisualOrientation.LeftNegativeRightPositive) {
					if(validDirection.x < 0) {
						MoveSliderInNegativeDirection();
					} else {
						MoveSliderInPositiveDirection();
					}
				} else if(orientation == VisualOrientation.LeftPositiveRightNegative) {
					if(validDirection.x < 0) {
						MoveSliderInPositiveDirection();
					} else {
						MoveSliderInNegativeDirection();
					}
				}

				return true;
			} else {
				return false;
			}
		}

		public void MoveSliderInNegativeDirection() {
			if(isInitialized == false) {
				Init();
			}

			int lastValue = CurrentFill;
			float lastNormalizedValue = CurrentFillNormalized;
			CurrentFill -= defaultIncrementAmount;
			// The value and the fill image are stepped separately; the value is clamped by
			// CurrentFill.
			fillBar.fillAmount -= DefaultIncrementAmountNormalized;
			SendEvents(lastValue, lastNormalizedValue);
		}

		public void MoveSliderInPositiveDirection() {
			if(isInitialized == false) {
				Init();
			}

			int lastValue = CurrentFill;
			float lastNormalizedValue = CurrentFillNormalized;
			CurrentFill += defaultIncrementAmount;
			fillBar.fillAmount += DefaultIncrementAmountNormalized;
			SendEvents(lastValue, lastNormalizedValue);
		}

		public void SetSliderNormalizedValue(float value) {
			if(isInitialized == false) {
				Init();
			}

			int lastValue = CurrentFill;
			float lastNormalizedValue = CurrentFillNormalized;
			// Maps 0 to 1 onto the range with truncation; 0.256 on a 0 to 100 range gives 25.
			CurrentFill = (int)(value * (maxValue - minValue)) + minValue;
			fillBar.fillAmount = value;
			SendEvents(lastValue, lastNormalizedValue);
		}

		public void SetSliderValue(int value) {
			if(isInitialized == false) {
				Init();
			}

			int lastValue = CurrentFill;
			float lastNormalizedValue = CurrentFillNormalized;
			CurrentFill = value;
			// The fill comes from the clamped value, so value 30 on a 10 to 110 range gives 0.2,
			// and out-of-range input still gives a fill inside the range.
			float normalized = (float)(CurrentFill - minValue) / (float)(maxValue - minValue);
			fillBar.fillAmount = normalized;
			SendEvents(lastValue, lastNormalizedValue);
		}

		private void OnIncrementButtonSelected(NavigableButton button, bool isSelected) {
			if(isSelected) {
				MoveSliderInPositiveDirection();
				// Deselect right after stepping so the increment button does not stay selected.
				incrementButton.Select(false);
			}
		}

		private void OnDecrementButtonSelected(NavigableButton button, bool isSelected) {
			if(isSelected) {
				MoveSliderInNegativeDirection();
				decrementButton.Select(false);
			}
		}

		private void UpdateValueText() {
			if(fillValueText != null) {
				fillValueText.text = Tools.GetPooledStringFromInt(CurrentFill);
			}
		}

		private void PlayAudio() {
			if(AudioController != null && sliderMoveAudio != null) {
				AudioController.Play(sliderMoveAudio, 1.0f, false, UI.AudioController.MixerGroup.UI);
			}
		}

		private void SendEvents(int lastValue, float lastNormalizedValue) {
			// Change events fire only on an actual change. The min and max events fire when the
			// value moves onto a bound from inside the range.
			if(CurrentFill != lastValue) {
				OnSliderChanged(CurrentFill);
				OnSliderChangedDelta(CurrentFill - lastValue);
				OnSliderChangedNormalized(CurrentFillNormalized);
				OnSliderChangedNormalizedDelta(CurrentFillNormalized - lastNormalizedValue);
			}
			if(CurrentFill >= maxValue && lastValue < maxValue) {
				OnSliderReachedMaxValue();
			}
			if(CurrentFill <= minValue && lastValue > minValue) {
				OnSliderReachedMinValue();
			}
		}

		private void UpdateLabelsAndButtons() {
			if(maxValueLabel != null) {
				maxValueLabel.SetActive(CurrentFill >= maxValue);
			}
			if(minValueLabel != null) {
				minValueLabel.SetActive(CurrentFill <= minValue);
			}
			if(maxValueLabel != null && minValueLabel != null && fillValueText != null) {
				// With hideValueDisplayOnMinMax set, the number is hidden while either bound label
				// shows; this check runs only when both labels and the text exist.
				fillValueText.gameObject.SetActive((hideValueDisplayOnMinMax && (maxValueLabel.activeSelf || minValueLabel.activeSelf)) ? false : true);
			}
			incrementButton.SetEnabled(CurrentFill < maxValue);
			decrementButton.SetEnabled(CurrentFill > minValue);
		}

		private void EnableObjectsForCurrentValue() {
			foreach(SliderBarValueAnimatingPanelPair pair in valueGameObjectPairs) {
				// Each pair's panel is visible only while the value matches its value exactly.
				pair.animatingPanel.SetVisible(pair.value == CurrentFill);
			}
		}

		public override void Select(bool doSelect) {
			//Do nothing. This button doesn't need to teleport to/like other buttons
		}
	}

	[System.Serializable]
	public class SliderBarValueAnimatingPanelPair {
		public int value;
		public AnimatingPanel animatingPanel;
	}
}
