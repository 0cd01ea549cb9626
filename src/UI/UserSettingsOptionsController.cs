/*
 * Shows the current user's name and turns a selection of the change-user button into the
 * OnChangeUserButtonSelected event. SetCurrentUser stores the name and writes it to the text
 * field, running Init first if the panel has not initialized yet.
 */
using System;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class UserSettingsOptionsController : AnimatingPanel
    {
        #region Variables
        [Header("Language Options")]
        [SerializeField] private NavigableButton changeUserButton = null;
        [SerializeField] private TextMeshProUGUI currentUserText = null;
        #endregion
        [SerializeField] private NavigableButtonGroup buttonGroup = null;

        #region Events
        /// <summary>
        /// Starts with an empty delegate, so it can be raised with no subscribers.
        /// </summary>
        public event Action OnChangeUserButtonSelected = delegate { };
        #endregion

        #region Properties
        public string CurrentUserName
        {
            get;
            private set;
        }

        public NavigableButtonGroup ButtonGroup
        {
            get
            {
                return buttonGroup;
            }
        }

        #endregion

        #region Initialization
        protected override void Init()
        {
            changeUserButton.OnSelected += ChangeUserButton_OnSelected;
            base.Init();
        }
        #endregion

        #region Methods
        public void SetCurrentUser(string currentUserName)
        {
            // Runs Init when the inherited isInitialized flag is false, so the button handler is
            // attached even when a name is set before the panel's own setup. currentUserText must
            // be assigned, or the write below fails.
            if(isInitialized == false)
            {
                Init();
            }

            CurrentUserName = currentUserName;
            currentUserText.text = CurrentUserName;
        }
        #endregion

        #region UI Methods
        /// <summary>
        /// Ignores deselection and raises the event only when the button becomes selected.
        /// </summary>
        private void ChangeUserButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected == true)
            {
                OnChangeUserButtonSelected();
            }
        }
        #endregion
    }
}
