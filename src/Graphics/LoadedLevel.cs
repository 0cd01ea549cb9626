using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// A combat level opened in a level editor: its asset and the composition instantiated from it.
    /// </summary>
    public struct LoadedLevel
    {
        /// <summary>
        /// The composition is the instance built from this asset; both describe the same level.
        /// </summary>
        public LevelAsset levelAsset;
        public LevelComposition levelComposition;
    }
}
