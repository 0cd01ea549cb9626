/*
 * Popup that shows an event stage's text and confirms it with one button or the confirm input.
 * Confirming selects the stored stage's first option when it has any and dismisses the event
 * otherwise.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A simple popup that shows the event text with a single confirm button.
    /// </summary>
    public class TransitionEventPopup : BaseEventPopup
    {
        #region Serialized Fields
        [SerializeField] private TextMeshProUGUI eventText = null;
        [SerializeField] private NavigableButton eventButton = null;
        #endregion // Serialized Fields

        #region Private Fields
        /// <summary>
        /// Set by UpdateView and read by OnConfirm, so UpdateView must run before any confirm.
        /// </summary>
        private Engine.EventStage eventStage = null;
        #endregion // Private Fields

        #region Public Methods 
        /// <summary>
        /// Called when the popup instantiated
        /// </summary>
        public override void UpdateView(Engine.EventStage eventStage)
        {
            this.eventStage = eventStage;
            eventText.text = eventStage.EventText;
        }

        /// <summary>
        /// Called when the confirmation input is detected
        /// </summary>
        public override void OnConfirm()
        {
            // Only the first option is used; a stage with no options is dismissed instead.
            if (eventStage.EventOptions.Count > 0)
            {
                eventStage.EventOptions[0].Select();
            }
            else
            {
                eventStage.DismissEvent();
            }
        }
        #endregion // Public Methods

        #region MonoBehaviours
        private void Awake()
        {
            eventButton.OnSelected += OnEventButtonSelected;
        }
        #endregion // MonoBehaviours

        #region Private Methods
        private void OnEventButtonSelected(NavigableButton button, bool selected)
        {
            // The button routes through OnConfirm, so a click and the confirm input take the same
            // path.
            if (selected)
            {
                OnConfirm();
            }
        }
        #endregion // Private Methods
    }
}
