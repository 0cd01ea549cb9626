/*
 * Option button for DefaultEventPopup, filled either from an event option or from an event stage.
 * Each UpdateView clears the other source, and a null argument hides the button. A stage-backed
 * button has blank text and dismisses the event when selected. Highlighting a selectable option
 * shows a player area-entry preview with the option's time cost, and every highlight change asks
 * the parent popup to refresh its camera.
 */
using TMPro;
using UnityEngine;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// This option is used by the <see cref="DefaultEventPopup"/> class.
	/// </summary>
	public class DefaultEventPopupOption : NavigableButton, IPooledEventOption
	{
		[Header("Event Option")]
		[SerializeField] private DefaultEventPopup parentPopup = default;
		[SerializeField] private TextMeshProUGUI optionText = default;

		private EventOption eventOption;
		private EventStage eventStage;

		public EventOption EventOption { get { return eventOption; } }

#region IPooledEventOption
		public void UpdateView(EventOption eventOption)
		{
			if(!isInitialized)
			{
				Init();
			}

			this.eventOption = eventOption;
			eventStage = null;

			if(eventOption == null)
			{
				SetVisible(false);
				return;
			}

			SetVisible(true);
			optionText.text = eventOption.GetOptionText();
			SetEnabled(eventOption.IsSelectable);
		}

		public void UpdateView(EventStage eventStage)
		{
			if(!isInitialized)
			{
				Init();
			}

			this.eventStage = eventStage;
			eventOption = null;

			if(eventStage == null)
			{
				SetVisible(false);
				return;
			}

			SetVisible(true);
			optionText.text = "";
			SetEnabled(true);
		}
#endregion

#region Overrides
		public override void Highlight(bool doHighlight)
		{
			base.Highlight(doHighlight);

			if(IsSelectable
					&& eventOption != null)
			{
				if(doHighlight)
				{
					MapController.ShowPlayerEntersAreaPreview(eventOption.EventOptionData.timeCost, Game.PlayerSquad.CurrentArea);
				}
				else
				{
					MapController.HideAllSquadMovementPreviews();
				}
			}

			parentPopup.RefreshMultiOptionCamera();
		}

		public override void Select(bool doSelect)
		{
			base.Select(doSelect);

			if(doSelect && IsSelectable)
			{
				if(eventOption != null)
				{
					eventOption.Select();

					// Autosaves only after a choice from a stage with two or more options, not
					// after single-option stages.
					if (eventOption.EventStage.EventOptions.Count >= 2)
                    {
						GameController.AutoSave();
                    }
				}
				else if(eventStage != null)
				{
					eventStage.DismissEvent();
				}
			}
		}
#endregion
	}
}
