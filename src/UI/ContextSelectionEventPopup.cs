/*
 * Shows an event stage as an optional title plus one pooled button per option. The pool is built
 * in Init from a template and the shared button group, so UpdateView initialises first when
 * needed. It then hides the title when it is null or empty, and clears the pool before refilling
 * it from the stage's options.
 */
using TMPro;
using UnityEngine;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Simple reusable event popup that provides a title and list of choices.
	/// </summary>
	public class ContextSelectionEventPopup : BaseEventPopup
	{
		[SerializeField] private TextMeshProUGUI titleText = default;
		[SerializeField] private ContextSelectionEventSelection selectionTemplate = default;

		private EventStage eventStage;
		private EventOptionPool<ContextSelectionEventSelection> selections;

		// Overrides
		protected override void Init()
		{
			base.Init();

			selections = new EventOptionPool<ContextSelectionEventSelection>(selectionTemplate, navigableButtonGroup);
		}

#region Event Popup Interface
        public override void UpdateView(EventStage eventStage)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.eventStage = eventStage;

            titleText.gameObject.SetActive(!string.IsNullOrEmpty(eventStage.EventTitle));
            titleText.text = eventStage.EventTitle;

            selections.Clear();
            selections.ShowOptions(eventStage);
        }
#endregion
    }
}
