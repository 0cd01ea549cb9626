/*
 * Pooled button for one context-selection option. UpdateView shows the option's text and enables
 * the button only when the option is selectable. It also loads an optional image from Resources
 * under the event-option image folder, and a null option hides the button. Selecting the button
 * forwards the selection to the option; the stage overload does nothing.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	public class ContextSelectionEventSelection : NavigableButton, IPooledEventOption
	{
		[Header("Context Selection")]
		[SerializeField] private Image image = default;
		[SerializeField] private TextMeshProUGUI text = default;

		private EventOption eventOption;

#region IPooledEventOption
		public void UpdateView(EventOption eventOption)
		{
			if(!isInitialized)
			{
				Init();
			}

			this.eventOption = eventOption;

			if(eventOption == null)
			{
				SetVisible(false);
				return;
			}

			SetVisible(true);
			text.text = eventOption.GetOptionText();
			SetEnabled(eventOption.IsSelectable);

			if(!string.IsNullOrEmpty(eventOption.EventOptionData.optionImage))
            {
                image.sprite = Resources.Load<Sprite>(Path.Combine(UIResourcePaths.EVENT_OPTION_IMAGES, eventOption.EventOptionData.optionImage));
                image.enabled = true;
            }
            else
            {
                image.enabled = false;
            }

			gameObject.SetActive(true);
		}

		public void UpdateView(EventStage eventStage)
		{
		}
#endregion

#region Overrides
		public override void Select(bool doSelect)
		{
			base.Select(doSelect);

			if(doSelect)
			{
				// Relies on UpdateView having stored a non-null option; a button hidden by a null
				// option holds null here.
				eventOption.Select();
			}
		}
#endregion
	}
}
