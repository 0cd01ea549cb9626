/*
 * A title-screen button that shows a save slot's title and, when selected, reports that slot's
 * index to the TitleController as deleted. Configure must supply the controller first. UpdateView
 * hides the button when the title is null or empty.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class TitleDeleteGameButton : NavigableButton
    {
        [Header("Delete Game Button"), SerializeField] TextMeshProUGUI text = null;

        TitleController controller;
        string title;
        int index;

        public void Configure(TitleController controller)
        {
            this.controller = controller;
        }

        public void UpdateView(string title, int index = -1)
        {
            this.title = title;
            this.index = index;

            if(string.IsNullOrEmpty(title))
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            text.text = title;
        }

        public override void Select(bool doSelect)
        {
            base.Select(doSelect);

            // Only a real selection (doSelect true) on a selectable button triggers the deletion
            // callback, so deselecting does nothing.
            if(controller != null && doSelect && IsSelectable)
            {
                controller.SlotDeleted(index);
            }
        }
    }
}
