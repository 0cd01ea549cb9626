/*
 * Shows one update note at a time from the list given to SetUpdateNotes. It fills a title, a blurb
 * and three header/body pairs through GameController's update-note strings, and hides any text
 * element whose resolved string is empty. UpdateView tracks the shown index, shows the next and
 * previous buttons according to the list ends and resets the scroll position. ViewNextNote and
 * ViewPreviousNote step from that index. Buttons and the scroll rect are exposed so that other
 * code can wire navigation.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class UpdateNotesPanel : AnimatingPanel
    {
        [Header("Update Notes Panel"), SerializeField] private NavigableButton backButton = null;
        [SerializeField] private NavigableButton viewArchiveButton = null;
        [SerializeField] private NavigableButton viewNextButton = null;
        [SerializeField] private NavigableButton viewPreviousButton = null;
        [SerializeField] private NavigableScrollRect scrollRect = null;
        [SerializeField] private TextMeshProUGUI titleText = null;
        [SerializeField] private TextMeshProUGUI blurbText = null;
        [SerializeField] private TextMeshProUGUI header1Text = null;
        [SerializeField] private TextMeshProUGUI body1Text = null;
        [SerializeField] private TextMeshProUGUI header2Text = null;
        [SerializeField] private TextMeshProUGUI body2Text = null;
        [SerializeField] private TextMeshProUGUI header3Text = null;
        [SerializeField] private TextMeshProUGUI body3Text = null;

        /// <summary>
        /// Holds the caller's list by reference, so later changes to that list show up on the next
        /// UpdateView.
        /// </summary>
        List<Data.UpdateNoteData> updateNotes = null;
        /// <summary>
        /// Last index that UpdateView accepted. It starts at 0, so stepping before any UpdateView
        /// moves relative to the first note.
        /// </summary>
        int currentNoteIndex = 0;
        
        public NavigableButton BackButton { get { return backButton; } }
        public NavigableButton ViewArchiveButton { get { return viewArchiveButton; } }
        public NavigableButton ViewNextButton { get { return viewNextButton; } }
        public NavigableButton ViewPreviousButton { get { return viewPreviousButton; } }
        public NavigableScrollRect ScrollRect { get { return scrollRect; } }
        public Data.UpdateNoteData CurrentUpdateNote { get; private set; }

        public void SetUpdateNotes(List<Data.UpdateNoteData> updateNotes)
        {
            if (!isInitialized) Init();
            this.updateNotes = updateNotes;
        }

        public void ConfigureButtonIcons(GameInputListener inputListener)
        {
            if (!isInitialized) Init();
            viewNextButton.ConfigureInputIcon(inputListener, "UICycleNext");
            viewPreviousButton.ConfigureInputIcon(inputListener, "UICyclePrevious");
        }

        public void UpdateView(int noteIndex)
        {
            if (!isInitialized) Init();

            // Missing data or an out-of-range index leaves the panel and currentNoteIndex
            // untouched, so ViewNextNote at the last note and ViewPreviousNote at the first do
            // nothing.
            if (updateNotes == null || noteIndex < 0 || noteIndex >= updateNotes.Count) return;

            CurrentUpdateNote = updateNotes[noteIndex];
            currentNoteIndex = noteIndex;

            titleText.text = GameController.GetUpdateNoteString(CurrentUpdateNote.title);
            blurbText.text = GameController.GetUpdateNoteString(CurrentUpdateNote.blurb);
            header1Text.text = GameController.GetUpdateNoteString(CurrentUpdateNote.header1);
            body1Text.text = GameController.GetUpdateNoteString(CurrentUpdateNote.body1);
            header2Text.text = GameController.GetUpdateNoteString(CurrentUpdateNote.header2);
            body2Text.text = GameController.GetUpdateNoteString(CurrentUpdateNote.body2);
            header3Text.text = GameController.GetUpdateNoteString(CurrentUpdateNote.header3);
            body3Text.text = GameController.GetUpdateNoteString(CurrentUpdateNote.body3);

            // Tests the resolved text rather than the note field, so any field that resolves to
            // null or empty hides its element.
            titleText.gameObject.SetActive(!string.IsNullOrEmpty(titleText.text));
            blurbText.gameObject.SetActive(!string.IsNullOrEmpty(blurbText.text));
            header1Text.gameObject.SetActive(!string.IsNullOrEmpty(header1Text.text));
            body1Text.gameObject.SetActive(!string.IsNullOrEmpty(body1Text.text));
            header2Text.gameObject.SetActive(!string.IsNullOrEmpty(header2Text.text));
            body2Text.gameObject.SetActive(!string.IsNullOrEmpty(body2Text.text));
            header3Text.gameObject.SetActive(!string.IsNullOrEmpty(header3Text.text));
            body3Text.gameObject.SetActive(!string.IsNullOrEmpty(body3Text.text));

            // With 3 notes, index 0 shows only next, index 2 shows only previous, and index 1
            // shows both. A single note shows neither.
            viewNextButton.SetVisible(noteIndex < updateNotes.Count - 1);
            viewPreviousButton.SetVisible(noteIndex > 0);

            // Each newly shown note starts at the reset scroll position rather than where the
            // previous note was left.
            scrollRect.ResetScrollPosition();
        }

        public void ViewNextNote()
        {
            if (!isInitialized) Init();
            UpdateView(currentNoteIndex + 1);
        }

        public void ViewPreviousNote()
        {
            if (!isInitialized) Init();
            UpdateView(currentNoteIndex - 1);
        }
    }
}
