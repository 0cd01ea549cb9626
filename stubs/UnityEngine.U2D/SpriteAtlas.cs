// Stand-in for Unity's UnityEngine.U2D.SpriteAtlas: the packed sprites are not shipped, so the atlas hands out a blank
// placeholder sprite named after the one asked for, as the resources stand-in does for a sprite file.
namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        internal SpriteAtlas() { }

        public string tag => name;

        public Sprite GetSprite(string name) => new Sprite { name = name };
    }
}
