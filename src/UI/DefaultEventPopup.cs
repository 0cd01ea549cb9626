/*
 * Main event popup. UpdateView splits the stage's text into pages on newlines and shows the first
 * page along with the title, unit portraits or animated sprites. Options appear only on the last
 * page, and earlier pages show a next-page indicator. Confirming hides the popup; OnHideEnd then
 * advances the page, refreshes text and options and shows it again. A stage with no options, or
 * with one textless option, gets a confirm prompt instead of buttons. Highlighted options can also
 * move the map camera to their task or squad.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.UI.ControllerSupport;
using System;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Sample event popup using new modular events system.
	/// </summary>
	public class DefaultEventPopup : BaseEventPopup
	{
        [SerializeField] private RectTransform cachedRectTransform = null;
        [SerializeField] private GameObject titleRoot = default;
		[SerializeField] private TextMeshProUGUI titleText = default;
		[SerializeField] private TextMeshProUGUI eventText = default;
		[SerializeField] private DefaultEventPopupOption optionTemplate = default;
        [SerializeField] private GameObject singleTextlessOption = default;
        [SerializeField] private Image singleTextlessInputIcon = default;
        [SerializeField] private NavigableButton singleTextlessMouseButton = default;
        [SerializeField] private GameObject nextPageIndicator = default;
		[SerializeField] private TextMeshTextRevealAnimator textRevealAnimator = null; 

		[Header("Portraits")] //Left and right unit portraits displayed when events play
		[SerializeField] private GameObject          leftPortraitRoot        = null;
		[SerializeField] private UnitPortrait        leftPortrait            = null;
		[SerializeField] private GameObject          rightPortraitRoot       = null;
		[SerializeField] private UnitPortrait        rightPortrait           = null;
		[SerializeField] private GameObject          smallLeftPortraitRoot   = null;
		[SerializeField] private UnitPortrait        smallLeftPortrait       = null;
		[SerializeField] private GameObject          smallRightPortraitRoot  = null;
		[SerializeField] private UnitPortrait        smallRightPortrait      = null;
		[SerializeField] private GameObject          leftSpriteAnimationRoot = null;
		[SerializeField] private UnitUISpriteAnimation leftSpriteAnimation   = null;
		[SerializeField] private GameObject          rightSpriteAnimationRoot= null;
		[SerializeField] private UnitUISpriteAnimation rightSpriteAnimation  = null;
		[SerializeField] private bool                splitIntoPages           = true;
		private char[] delimiters = new char[] {'\n'};

		[Header("Audio")]
		[SerializeField] private AudioClip nextPageAudio      = null;
		[SerializeField] private AudioClip[] rightPortraitAudio = null;

		private EventStage eventStage;
		private RectTransform navigableButtonsRect;
		private EventOptionPool<DefaultEventPopupOption> optionsPool;

		private int currentPageIndex;
		private string[] pages;

		/// <summary>
		/// Set while the popup hides for a page turn. OnHideEnd reads it to tell a page turn from a
		/// real close, and OnShowEnd clears it.
		/// </summary>
		private bool isChangingPages;
		private bool multiOptionCameraToggle;
		/// <summary>
		/// Records that the camera left the player, so it is sent back only once rather than on
		/// every refresh.
		/// </summary>
		private bool isLookAtSomething;
        /// <summary>
        /// Lets the first confirm on a page only finish the text reveal; it is reset for each new
        /// page.
        /// </summary>
        private bool skippedTextAnimation;
		private UnitAsset leftUnitAsset;
		private UnitAsset rightUnitAsset;
		private Texture2D leftColorPalette;
		private Texture2D rightColorPalette;
		private string leftEmotion;
		private string rightEmotion;

		/// <summary>
		/// False before any text is loaded. If the text holds only newlines, the page array is
		/// empty and Length - 1 is -1, so index 0 already counts as last.
		/// </summary>
		public bool IsLastPage
		{
			get
			{
				if(pages == null)
				{
					return false;
				}

				return currentPageIndex >= pages.Length - 1;
			}
		}

		/// <summary>
		/// True for exactly one option whose text is empty or the literal "...". Such an option is
		/// shown as a confirm prompt instead of a button. Requires a non-null eventStage.
		/// </summary>
		private bool IsSingleTextlessOption
		{
			get
			{
				return eventStage.EventOptions.Count == 1
						&& (string.IsNullOrEmpty(eventStage.EventOptions[0].GetOptionText())
                        || eventStage.EventOptions[0].GetOptionText().Equals("...")); // legacy
			}
		}

		private bool IsNoOptionEvent
		{
			get
			{
				return eventStage.EventOptions.Count == 0;
			}
		}

		//Overrides
		protected override void Init()
		{
			base.Init();

			navigableButtonsRect = navigableButtonGroup.GetComponent<RectTransform>();
			optionsPool = new EventOptionPool<DefaultEventPopupOption>(optionTemplate, navigableButtonGroup);

			nextPageIndicator.SetActive(false);

			// Subscribed once in Init. When keyboard and mouse is active, clicking this button
			// acts as the confirm input.
			singleTextlessMouseButton.OnSelected += SingleTextlessMouseButton_OnSelected;
		}

#region Event Popup Interface

		public override void UpdateView(EventStage eventStage)
		{
			if(!isInitialized)
			{
				Init();
			}

			this.eventStage = eventStage;
			// The index is reset before the null check, so a null stage leaves the previous pages
			// and views in place.
			currentPageIndex = 0;

			if (eventStage == null)
			{
				return;
			}

			if (splitIntoPages)
			{
				// For example, "Hi\n\nBye" becomes two pages, "Hi" and "Bye", because empty
				// entries are removed.
				pages = eventStage.EventText.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
			}
			else
			{
				pages = new string[] { eventStage.EventText };
			}

			// The pitch is reset first because portrait and sprite setup in UpdatePortraits
			// overwrite it with each shown unit's voice pitch, and the last unit set wins.
			textRevealAnimator.SetTextVoicePitch(0);
			UpdateTitle();
			UpdateMainText();
			UpdateNextPageIndicator();
			UpdateOptions();
			UpdatePortraits();
			skippedTextAnimation = false;
		}
#endregion

		/// <summary>
		/// Starts a page turn by hiding the popup; the page itself changes in OnHideEnd. The guard
		/// ignores presses during the hide and presses on the last page.
		/// </summary>
		public void ContinueOptionSelected()
		{
			if (!isChangingPages
				   && !IsLastPage)
			{
				isChangingPages = true;
				SetVisible(false);
			}
		}

		public override void OnConfirm()
		{
			AudioController.Play(nextPageAudio);
			// The flag limits the instant reveal to once per page, so a second confirm proceeds
			// even if the animator still reports animating.
			if (!skippedTextAnimation && textRevealAnimator.IsAnimating)
            {
				textRevealAnimator.RevealTextInstantly();
				skippedTextAnimation = true;
				return;
            }

			// Matches the layout UpdateOptions built for the last page. The textless prompt
			// selects the sole option, the empty prompt dismisses the event, and otherwise the
			// highlighted button is selected.
			if (IsLastPage)
			{
				if(IsSingleTextlessOption)
				{
					eventStage.EventOptions[0].Select();
				}
				else if(IsNoOptionEvent)
                {
					eventStage.DismissEvent();
                }
				else
				{
					SelectHighlightedButton();
				}
			}
			else
			{
				ContinueOptionSelected();
			}
		}

		public override void OnBack()
		{
			// Back acts only when the pool has a close option, selecting it as if clicked;
			// otherwise it is ignored.
			if(optionsPool.CloseOption != null)
			{
				optionsPool.CloseOption.Select(true);
				return;
			}
		}

		public override void OnInputSchemeChanged(GameInputScheme scheme)
        {
			// Rebuilt so the prompt shows the icon for the new scheme, and the mouse button
			// appears only for keyboard and mouse.
			UpdateOptions();
		}

		public void ToggleMultiOptionCamera(bool toggle)
		{
			multiOptionCameraToggle = toggle;
			RefreshMultiOptionCamera();
		}

		/// <summary>
		/// Called by options whenever their highlight changes. A task takes priority over a squad.
		/// If the toggle is off, nothing is highlighted, or the option has neither, the camera
		/// returns to the player only when it had been moved.
		/// </summary>
		public void RefreshMultiOptionCamera()
		{
			if(multiOptionCameraToggle
				&& navigableButtonGroup.HighlightedButton != null)
			{
				DefaultEventPopupOption option = navigableButtonGroup.HighlightedButton as DefaultEventPopupOption;

				if(option.EventOption.Task != null)
				{
					MapController.LookAtTask(option.EventOption.Task);
					isLookAtSomething = true;
					return;
				}
				else if(option.EventOption.Squad != null)
				{
					MapController.LookAtSquad(option.EventOption.Squad);
					isLookAtSomething = true;
					return;
				}
			}

			if(isLookAtSomething)
			{
				MapController.LookAtPlayer();
				isLookAtSomething = false;
			}
		}

		private void UpdateTitle()
		{
			titleText.text = eventStage.EventTitle;
			titleRoot.SetActive(!string.IsNullOrEmpty(eventStage.EventTitle));
		}

		private void UpdateMainText()
		{
			// An index past the end leaves the previous text, which happens when there are no
			// pages.
			if (currentPageIndex < pages.Length)
			{
				eventText.text = pages[currentPageIndex];
			}
		}

		private void UpdateNextPageIndicator()
		{
			nextPageIndicator.SetActive(!IsLastPage);
		}

		private void UpdateOptions()
		{
			// Everything is hidden first, so non-last pages return with no options shown.
			optionsPool.Clear();
			singleTextlessOption.SetActive(false);
            singleTextlessMouseButton.SetVisible(false);

			if(!IsLastPage)
			{
				return;
			}

			if (IsSingleTextlessOption || IsNoOptionEvent)
			{
				singleTextlessOption.SetActive(true);

				// Other schemes show only the confirm input icon. Keyboard and mouse requests the
				// icon with the extra flag set and also shows the clickable button.
				if (EventController.InputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
                {
					singleTextlessInputIcon.sprite = EventController.InputListener.GetPlatformSpriteForInputAction("UIConfirm");
                }
                else
                {
					singleTextlessInputIcon.sprite = EventController.InputListener.GetPlatformSpriteForInputAction("UIConfirm", true);
					singleTextlessMouseButton.SetVisible(true);
				}
			}
			else
			{
				optionsPool.ShowOptions(eventStage);
			}

			// Updates the button group's layout in the same frame after options were added or
			// removed.
			LayoutRebuilder.ForceRebuildLayoutImmediate(navigableButtonsRect);
		}

		/// <summary>
		/// Level-up portraits and sprite animations are tried first. A side gets a small portrait
		/// only when it has neither a level-up portrait nor a sprite id. The same portrait id feeds
		/// both the large and the small portrait.
		/// </summary>
		private void UpdatePortraits()
		{
			leftPortraitRoot.SetActive(false);
			rightPortraitRoot.SetActive(false);
			smallLeftPortraitRoot.SetActive(false);
			smallRightPortraitRoot.SetActive(false);
			leftSpriteAnimationRoot.gameObject.SetActive(false);
			rightSpriteAnimationRoot.gameObject.SetActive(false);
			SetLevelupPortrait(eventStage.EventStageData.unitPortraitLeft,  ref leftPortrait,  ref leftPortraitRoot);
			SetLevelupPortrait(eventStage.EventStageData.unitPortraitRight, ref rightPortrait, ref rightPortraitRoot);
			SetSpriteAnimation(eventStage.EventStageData.unitSpriteLeft,  eventStage.EventStageData.unitEmotionLeft,  ref leftSpriteAnimation, true);
			SetSpriteAnimation(eventStage.EventStageData.unitSpriteRight, eventStage.EventStageData.unitEmotionRight, ref rightSpriteAnimation, false);
			if (!leftPortrait.IsLevelUpPortraitSet && string.IsNullOrEmpty(eventStage.EventStageData.unitSpriteLeft))
			{
				SetPortrait(eventStage.EventStageData.unitPortraitLeft, ref smallLeftPortrait, ref smallLeftPortraitRoot);
			}
			if (!rightPortrait.IsLevelUpPortraitSet && string.IsNullOrEmpty(eventStage.EventStageData.unitSpriteRight))
			{
				SetPortrait(eventStage.EventStageData.unitPortraitRight, ref smallRightPortrait, ref smallRightPortraitRoot);
			}
		}

		/// <summary>
		/// Centres the popup when both sides have sprites or both have portraits. Otherwise it
		/// shifts 400 right if there is a left sprite or a right portrait, and 400 left in every
		/// other case. For example, a lone right sprite gives -400.
		/// </summary>
		private void UpdateAnchoredPosition()
        {
			float sixteen_by_nine_horizontal_offset = 400f;
			if ((!string.IsNullOrEmpty(eventStage.EventStageData.unitSpriteLeft) && !string.IsNullOrEmpty(eventStage.EventStageData.unitSpriteRight)) ||
				(!string.IsNullOrEmpty(eventStage.EventStageData.unitPortraitLeft) && !string.IsNullOrEmpty(eventStage.EventStageData.unitPortraitRight)))
			{
                cachedRectTransform.anchoredPosition = new Vector2(0, 0);
				return;
			}
            if(!string.IsNullOrEmpty(eventStage.EventStageData.unitSpriteLeft) || !string.IsNullOrEmpty(eventStage.EventStageData.unitPortraitRight))
            {
				cachedRectTransform.anchoredPosition = new Vector2(sixteen_by_nine_horizontal_offset, 0);
                return;
			}
			cachedRectTransform.anchoredPosition = new Vector2(-sixteen_by_nine_horizontal_offset, 0);
		}

		/// <summary>
		/// The portrait is cleared first, and the root follows whether a level-up portrait was
		/// actually set, so an empty or unknown id hides it. A clip is played only when an audio
		/// array is passed.
		/// </summary>
		private void SetLevelupPortrait(string unitID, ref UnitPortrait unitPortrait, ref GameObject portraitRoot, AudioClip[] playRandomAudio = null)
		{
			unitPortrait.ClearPortrait();
			if (!string.IsNullOrEmpty(unitID) && Game.HasUnit(unitID))
			{
				unitPortrait.SetLevelUpPortrait(unitID);
				if (playRandomAudio != null && playRandomAudio.Length > 0)
				{
					AudioClip audioClip = playRandomAudio.RandomElement();
					AudioController.Play(audioClip, 1.0f, loop: false, AudioController.MixerGroup.UIDucking);
				}
			}
			portraitRoot.SetActive(unitPortrait.IsLevelUpPortraitSet);
		}

		/// <summary>
		/// Unlike the level-up version, this only ever turns the root on, so it relies on
		/// UpdatePortraits having hidden it. It also sets the text voice pitch to this unit's.
		/// </summary>
		private void SetPortrait(string unitID, ref UnitPortrait unitPortrait, ref GameObject portraitRoot, AudioClip[] playRandomAudio = null)
        {
			unitPortrait.ClearPortrait();
			if (!string.IsNullOrEmpty(unitID) && Game.HasUnit(unitID))
			{
				textRevealAnimator.SetTextVoicePitch(Game.GetUnitData(unitID).voicePitch);
				unitPortrait.SetPortrait(unitID);
				portraitRoot.SetActive(true);
			}
		}

		/// <summary>
		/// Requires a known unit and a non-empty emotion. Loading completes through a callback, so
		/// the side's palette and emotion are kept in fields for it. The old animation is cleared
		/// and the root shown now, and the callback later applies the animation or hides the root
		/// again.
		/// </summary>
		private void SetSpriteAnimation(string unitID, string emotion, ref UnitUISpriteAnimation unitUISpriteAnimation, bool isLeftUnitAsset)
		{
			if (!string.IsNullOrEmpty(unitID) && Game.HasUnit(unitID) && !string.IsNullOrEmpty(emotion))
			{
				textRevealAnimator.SetTextVoicePitch(Game.GetUnitData(unitID).voicePitch);
				string prefabPath = Game.GetUnitClassDataForUnit(unitID).sprite;
				if(isLeftUnitAsset)
                {
					leftColorPalette = Game.GetColorPaletteForUnit(unitID);
					leftEmotion = emotion;
					leftSpriteAnimation.ClearSpriteAnimation();
					leftSpriteAnimationRoot.gameObject.SetActive(true);
					UnitAssetLoader.Load(leftSpriteAnimation.gameObject, prefabPath, OnLeftUnitAssetLoaded, new UnitAssetLoader.SubAsset[1]);
				}
                else
                {
					rightColorPalette = Game.GetColorPaletteForUnit(unitID);
					rightEmotion = emotion;
					rightSpriteAnimation.ClearSpriteAnimation();
					rightSpriteAnimationRoot.gameObject.SetActive(true);
					UnitAssetLoader.Load(rightSpriteAnimation.gameObject, prefabPath, OnRightUnitAssetLoaded, new UnitAssetLoader.SubAsset[1]);
				}
			}
		}

		private void SingleTextlessMouseButton_OnSelected(NavigableButton button, bool isSelected)
        {
			if(isSelected)
            {
				OnConfirm();
            }
        }

		/// <summary>
		/// Applies the animation only if the asset maps the emotion to one with at least one frame.
		/// The offset comes from the first frame: a 100×80 frame with anchor (0.5, 0) moves the
		/// sprite to (-25, 0).
		/// </summary>
		private void OnLeftUnitAssetLoaded(UnitAsset unitAsset)
		{
			leftUnitAsset = unitAsset;
			if (!string.IsNullOrEmpty(leftEmotion) && leftUnitAsset.emotionAnimationMapping.ContainsKey(leftEmotion)
				&& leftUnitAsset.emotionAnimationMapping[leftEmotion].spriteAnimation != null
				&& leftUnitAsset.emotionAnimationMapping[leftEmotion].spriteAnimation.frames.Count > 0)
			{
				SpriteAnimationAsset spriteAnimationAsset = leftUnitAsset.emotionAnimationMapping[leftEmotion].spriteAnimation;
				leftSpriteAnimation.SetSpriteAnimation(spriteAnimationAsset, leftColorPalette);
				Rect frameRect = spriteAnimationAsset.frames[0].rect;
				leftSpriteAnimation.transform.localPosition = new Vector3(frameRect.width * -spriteAnimationAsset.anchor.x * 0.5f, frameRect.height * -spriteAnimationAsset.anchor.y * 0.5f, 0);
			}
            else
            {
				Debug.LogWarning(leftEmotion + " not found in " + leftUnitAsset.name + "'s emotion animations for " + eventStage.ID + "!");
				leftSpriteAnimationRoot.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Same as the left callback, using the right palette and emotion fields.
		/// </summary>
		private void OnRightUnitAssetLoaded(UnitAsset unitAsset)
		{
			rightUnitAsset = unitAsset;
			if (!string.IsNullOrEmpty(rightEmotion) && rightUnitAsset.emotionAnimationMapping.ContainsKey(rightEmotion)
				&& rightUnitAsset.emotionAnimationMapping[rightEmotion].spriteAnimation != null
				&& rightUnitAsset.emotionAnimationMapping[rightEmotion].spriteAnimation.frames.Count > 0)
			{
				SpriteAnimationAsset spriteAnimationAsset = rightUnitAsset.emotionAnimationMapping[rightEmotion].spriteAnimation;
				rightSpriteAnimation.SetSpriteAnimation(spriteAnimationAsset, rightColorPalette);
				Rect frameRect = spriteAnimationAsset.frames[0].rect;
				rightSpriteAnimation.transform.localPosition = new Vector3(frameRect.width * -spriteAnimationAsset.anchor.x * 0.5f, frameRect.height * -spriteAnimationAsset.anchor.y * 0.5f, 0);
			}
			else
			{
				Debug.LogWarning(rightEmotion + " not found in " + rightUnitAsset.name + "'s emotion animations for " + eventStage.ID + "!");
				rightSpriteAnimationRoot.gameObject.SetActive(false);
			}
		}

		protected override void OnShowEnd()
		{
			// Ends a page turn once the popup is visible again, so ContinueOptionSelected accepts
			// presses once more.
			base.OnShowEnd();

			if(isChangingPages)
			{
				isChangingPages = false;
			}
		}

		protected override void OnHideEnd()
		{
			// A hide caused by a page turn advances the page and shows the popup again. Any other
			// hide is a close, which hides the large portraits and sprite animations.
			base.OnHideEnd();

			if(isChangingPages && eventStage != null)
			{
				currentPageIndex++;
				currentPageIndex = Mathf.Clamp(currentPageIndex, 0, pages.Length - 1);

				UpdateTitle();
				UpdateMainText();
				UpdateNextPageIndicator();
				UpdateOptions();
				skippedTextAnimation = false;

				SetVisible(true);
				return;
			}

			leftPortraitRoot.SetActive(false);
			rightPortraitRoot.SetActive(false);
			leftSpriteAnimationRoot.gameObject.SetActive(false);
			rightSpriteAnimationRoot.gameObject.SetActive(false);
		}
	}
}
