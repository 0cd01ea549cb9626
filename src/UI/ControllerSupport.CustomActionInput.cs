namespace Peltetix.SRRW.UI
{
    public partial class ControllerSupport
    {
        /// <summary>
        /// Input actions named by the event popups when they look up their button icons (the name is the action's name).
        /// </summary>
        public enum CustomActionInput
        {
            /// <summary>
            /// Renaming a member changes which action gets looked up.
            /// </summary>
            UIConfirm,
            ViewTactics
        }
    }
}
