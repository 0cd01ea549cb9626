// Stand-in for Unity's UnityEngine.U2D.SpriteAtlas: an atlas asset holding the sprites packed in it, found by name.
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        internal readonly List<Sprite> sprites = new List<Sprite>();

        internal SpriteAtlas() { }

        public string tag => name;

        public Sprite GetSprite(string name) => sprites.Find(s => s.name == name);
    }
}
