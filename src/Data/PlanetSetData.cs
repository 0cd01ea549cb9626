/*
 * Serializable planet set with its planets, the next planet set, and flags for skipping planet
 * selection, the rebel base and the camaraderie game.
 */
namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class PlanetSetData : GameElementData
    {
        public string[] planets;
        public string nextPlanetSet;
        public bool skipPlanetSelection;
        public bool skipRebelBase;
        public bool skipCamaraderieGame;
    }
}
