/*
 * Serializable map entry: display name, sprite, map asset, music playlist address, door list and
 * fallback background.
 */
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MapData : GameElementData
    {
        public string name;
        public string sprite;
        public string mapAsset;
        public string musicPlaylistAddress;
        public string[] doors;
        public string fallbackBackground;
    }
}
