/*
 * Editor asset that bundles a map's composition and lighting; lightConfiguration sits under an
 * Obsolete header.
 */
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [CreateAssetMenu(fileName = "Map", menuName = "SR/WoMBAT/Map Asset")]
    public class MapAsset : ScriptableObject
    {
        public Graphics.MapComposition mapComposition;
        public Graphics.MapLighting mapLighting;

        [Header("Obsolete")]
        public GameObject lightConfiguration;
    }
}
