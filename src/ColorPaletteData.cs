/*
 * Asset holding color palettes keyed by string id. Ids, textures and palettes are serialized as
 * three parallel lists. After deserialization they are zipped by index into the entries
 * dictionary, which Unity does not serialize itself. Each palette likewise rebuilds a
 * color-to-index lookup from its color list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW
{
    [System.Serializable]
    public class ColorPaletteData : ScriptableObject, ISerializationCallbackReceiver
    {
        public const int PALETTE_SIZE = 16;

        private const string COLOR_PALETTE_PATH = "Assets/_StarRenegadesRebelWars/Graphics/ColorPalettes/UnitColorPalettes";

        [Space]
        [InspectorButton(nameof(RefreshColorPalettes), true)]
        [SerializeField] private bool refreshColorPalettes;

        [SerializeField] private List<string> ids = new List<string>();
        [SerializeField] private List<Texture2D> textures = new List<Texture2D>();
        [SerializeField] private List<ColorPalette> colorPalettes = new List<ColorPalette>();

        public Dictionary<string, ColorPaletteEntry> entries = new Dictionary<string, ColorPaletteEntry>();

        private void RefreshColorPalettes()
        {
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            // Rebuilt from scratch on each load; textures and colorPalettes must each hold at
            // least ids.Count items, and a repeated id keeps the last pair.
            entries = new Dictionary<string, ColorPaletteEntry>();
            for (int i = 0, n = ids.Count; i < n; i++)
            {
                entries[ids[i]] = new ColorPaletteEntry { colorPalette = colorPalettes[i], texture = textures[i] };
            }
        }

        public struct ColorPaletteEntry
        {
            public ColorPalette colorPalette;
            public Texture2D texture;
        }

        [System.Serializable]
        public class ColorPalette : ISerializationCallbackReceiver
        {
            public List<Color32> colors = new List<Color32>();
            /// <summary>
            /// Not serialized by Unity; rebuilt in OnAfterDeserialize.
            /// </summary>
            public Dictionary<Color32, int> colorIndices = new Dictionary<Color32, int>();

            /// <summary>
            /// Copies the given colors into the list; colorIndices stays empty until
            /// deserialization.
            /// </summary>
            public ColorPalette(IEnumerable<Color32> colors)
            {
                this.colors.AddRange(colors);
            }

            public void OnBeforeSerialize()
            {

            }

            public void OnAfterDeserialize()
            {
                colorIndices = new Dictionary<Color32, int>();
                for (int i = 0, n = colors.Count; i < n; i++)
                {
                    // Duplicate colors keep their first index: [red, blue, red] maps red to 0 and
                    // blue to 1.
                    if (!colorIndices.ContainsKey(colors[i]))
                    {
                        colorIndices[colors[i]] = i;
                    }
                }
            }
        }
    }
}
