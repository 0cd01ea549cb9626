/*
 * Extends the basic UI input listener with title-screen actions. It polls a Rewired player on each
 * update and raises events for the skip-video button's press and release and for the
 * view-update-notes press.
 */
using System;

namespace Peltetix.SRRW.UI
{
    public class TitleInputListener : BasicUIInputListener
    {
        /// <summary>
        /// These are action names that Rewired looks up, so they must match actions defined in the
        /// input configuration.
        /// </summary>
        public const string SKIP_VIDEO_ACTION = "SkipVideo";
        public const string VIEW_UPDATE_NOTES = "ViewUpdateNotes";

        public event Action OnSkipVideoButtonDown = () => { };
        public event Action OnSkipVideoButtonUp = () => { };
        public event Action OnViewUpdateNotes = () => { };

        protected override void UpdateInput(Rewired.Player player)
        {
            base.UpdateInput(player);

            if (player.GetButtonDown(SKIP_VIDEO_ACTION))
            {
                OnSkipVideoButtonDown();
            }

            if (player.GetButtonUp(SKIP_VIDEO_ACTION))
            {
                OnSkipVideoButtonUp();
            }

            if (player.GetButtonDown(VIEW_UPDATE_NOTES))
            {
                OnViewUpdateNotes();
            }
        }
    }
}
