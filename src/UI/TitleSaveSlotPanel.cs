/*
 * Owns the TitleSaveSlot instances and registers itself as each slot's controller on Init. Each
 * slot request (begin, delete, toggle tutorial, toggle abandon mission) is re-raised as a panel
 * event for outside listeners. The panel also coordinates the slots' option panels so that only
 * the slot matching a given index shows its options, and it moves the highlight to a chosen slot
 * or to the most recently played slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class TitleSaveSlotPanel : AnimatingPanel
    {
        [Header("Save Slot Panel"), SerializeField] TitleSaveSlot[] slots = null;
        [SerializeField] NavigableButton backButton = null;

        public NavigableButton BackButton { get { return backButton; } }

        /// <summary>
        /// Arguments are the slot index, the tutorial toggle state and the abandon-mission toggle
        /// state, in that order. Each event starts with an empty handler so raising it needs no
        /// null check.
        /// </summary>
        public event Action<int, bool, bool> OnBeginGameInSlot = (a, b, c) => { };
        public event Action<int> OnDeleteGameInSlot = (a) => { };
        public event Action<int, NavigableButton, bool> OnTutorialToggleSelected = (a, b, c) => { };
        public event Action<int, NavigableButton, bool> OnAbandonMissionToggleSelected = (a, b, c) => { };

        protected override void Init()
        {
            for(int i = 0, count = slots.Length; i < count; i++)
            {
                slots[i].SetController(this);
            }
            base.Init();
        }

        /// <summary>
        /// This is an iterator, so Init and the loop run only when the caller begins enumerating,
        /// not at the call itself.
        /// </summary>
        public IEnumerable<TitleSaveSlot> GetSlots()
        {
            if (!isInitialized) Init();

            for (int i = 0, count = slots.Length; i < count; i++)
            {
                yield return slots[i];
            }
        }

        public void HideAllSlotOptionPanels()
        {
            if (!isInitialized) Init();
            for (int i = 0, count = slots.Length; i < count; i++)
            {
                slots[i].ShowSlotOptions(false);
            }
        }

        public void ShowOnlyOneSlotOptionPanel(int index)
        {
            if (!isInitialized) Init();
            for (int i = 0, count = slots.Length; i < count; i++)
            {
                // Compares each slot's Index, not its array position, so the indices assigned
                // through UpdateView decide which panel opens.
                slots[i].ShowSlotOptions(slots[i].Index == index);
            }
        }

        public void BeginGameInSlot(int index, bool isTutorialButtonOn, bool isAbandonMissionButtonOn)
        {
            if (!isInitialized) Init();
            OnBeginGameInSlot(index, isTutorialButtonOn, isAbandonMissionButtonOn);
        }

        public void DeleteGameInSlot(int index)
        {
            if (!isInitialized) Init();
            OnDeleteGameInSlot(index);
        }

        public void ToggleTutorialInSlot(int index, NavigableButton button, bool isToggledOn)
        {
            if (!isInitialized) Init();
            OnTutorialToggleSelected(index, button, isToggledOn);
        }

        public void ToggleAbandonMissionInSlot(int index, NavigableButton button, bool isToggledOn)
        {
            if (!isInitialized) Init();
            OnAbandonMissionToggleSelected(index, button, isToggledOn);
        }

        /// <summary>
        /// The strict &gt; means ties keep the lower array position. A slot never filled by
        /// UpdateViewForGameInProgress keeps DateTime.MinValue and loses to any played slot. At
        /// least one slot must exist, because slots[0] is read unconditionally.
        /// </summary>
        public void NavigateToLastPlayedSlot()
        {
            TitleSaveSlot lastPlayedSlot = slots[0];
            for(int i = 1, count = slots.Length; i < count; i++)
            {
                if(slots[i].LastPlayedTime > lastPlayedSlot.LastPlayedTime)
                {
                    lastPlayedSlot = slots[i];
                }
            }

            lastPlayedSlot.SlotButton.Highlight(true);
        }

        /// <summary>
        /// Highlights the slot at the given index, if it exists.
        /// </summary>
        /// <param name="index">The index of the slot to select.</param>
        public void NavigateToSlot(int index)
        {
            if(index >= 0 && index < slots.Length)
            {
                slots[index].SlotButton.Highlight(true);
            }
        }
    }
}
