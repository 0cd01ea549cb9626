// Stand-in for Unity's UnityEngine.U2D.SpriteAtlas: an atlas is a shipped JSON asset naming its packed sprites (a data asset
// here, so the resources stand-in reads it); the sprites' art is not shipped, so GetSprite hands out a blank sprite of a
// packed name, or null for a name the atlas does not hold, as Unity does.
using System;

namespace UnityEngine.U2D
{
    public class SpriteAtlas : ScriptableObject
    {
        [SerializeField] string[] m_PackedSpriteNamesToIndex = new string[0];

        internal SpriteAtlas() { }

        public string tag => name;

        /// <summary>
        /// Each call builds a new sprite named exactly as asked, while Unity's returned clone
        /// carries a "(Clone)" suffix.
        /// </summary>
        public Sprite GetSprite(string name) => Array.IndexOf(m_PackedSpriteNamesToIndex, name) >= 0 ? new Sprite { name = name } : null;
    }
}
