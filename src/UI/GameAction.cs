namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Input action names, as the input listeners take them (e.g. MapBuildingPanel.SetInputListener).
    /// </summary>
    public static class GameAction
    {
        /// <summary>
        /// The value is the action name itself, so the constant and the string must stay identical.
        /// </summary>
        public const string UIConfirm = "UIConfirm";
    }
}
