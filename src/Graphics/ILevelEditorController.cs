namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// The controller of a level editor scene: holds the level being edited.
    /// </summary>
    public interface ILevelEditorController
    {
        LoadedLevel LoadedLevel { get; }

        /// <summary>
        /// Lets callers test for a level before reading LoadedLevel.
        /// </summary>
        bool HasLoadedLevel();

        void Open(LoadedLevel loadedLevel);

        void Close();
    }
}
