using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// This class stores the event option buttons. The intention is to build a pool of button gui elements
	/// as needed by the event. This class is meant to be used by Event UI classes.
	/// </summary>
	/// <typeparam name="T">A custom event option component that implements IPooledEventOption</typeparam>
	public class EventOptionPool<T> where T : Component, IPooledEventOption
	{
		#region Public Properties

		/// <summary>
		/// Set by ShowOptions to the slot whose option is marked as the close option. ShowOptions
		/// never resets it; only Clear does.
		/// </summary>
		public T CloseOption { get; private set; }

		#endregion // Public Properties

		#region Private Variables

		private List<T> optionsPool = new List<T>();
		private T optionTemplate;
		private NavigableButtonGroup navigableButtonGroup;
		#endregion // Private Variables

		#region Constructors

		public EventOptionPool(T optionTemplate, NavigableButtonGroup navigableButtonGroup)
		{
			this.optionTemplate = optionTemplate;
			this.navigableButtonGroup = navigableButtonGroup;
			// The template itself is slot 0, so the pool is never empty and the no-option case can
			// reuse it as the submit button.
			optionsPool.Add(optionTemplate);
		}
		#endregion // Constructors

		public void ShowOptions(EventStage eventStage)
		{
            int numOptions = eventStage.EventOptions.Count;

			// No options just show the first option as a submit button
			if (numOptions == 0)
			{
				optionsPool[0].UpdateView(eventStage);
				optionsPool[0].SetVisible(true);
				return;
			}

			//create more event buttons as needed
			bool createdNewButton = false;
			while (optionsPool.Count < numOptions)
			{
				// Clones share the template's parent, so they land in the same layout as the
				// template.
				T newOption = UnityEngine.Object.Instantiate(optionTemplate, optionTemplate.transform.parent);
				optionsPool.Add(newOption);
				createdNewButton = true;
			}

			if (createdNewButton)
			{
				// The navigation group is rebuilt only when slots were added. Reused slots are
				// already in its list.
				navigableButtonGroup.RefreshButtonList();
			}

            //show and populate the event options
            for (int i = 0, n = optionsPool.Count; i < n; i++)
			{
				// Check for no more option datas to populate
				if (i >= eventStage.EventOptions.Count)
				{
					break;
				}

				var option = eventStage.EventOptions[i];
				optionsPool[i].UpdateView(option);
				optionsPool[i].SetVisible(option.IsSelectable || !option.EventOptionData.hidden);
                if (option.EventOptionData.isCloseOption)
                {
                    CloseOption = optionsPool[i];
                }
            }
		}

        public void Clear()
        {
            for (int i = 0, n = optionsPool.Count; i < n; i++)
            {
                optionsPool[i].UpdateView((EventOption)null);
            }

            CloseOption = default;
        }
	}
}
