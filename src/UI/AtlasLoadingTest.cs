using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// This is a simple runtime tester to grab a sprite from a SpriteAtlas that might not be in memory.
    /// 
    /// To use:
    /// 1) Add this script to a GameObject in a Unity scene and fill in the array of sprite atlases and the UI Image.
    /// 2) Enter the name of a sprite and the index of the atlas to load it from.
    /// 3) Press Play. L = load the sprite into the image; R = clear the image.
    /// 4) G = unload unused assets and trigger a garbage collection.
    /// </summary>
    public class AtlasLoadingTest : MonoBehaviour
    {
        public List<SpriteAtlas> atlases;
        public string spriteName = "";
        public KeyCode loadSpriteKey = KeyCode.L;
        public KeyCode removeSpriteKey = KeyCode.R;
        public KeyCode garbageCollectKey = KeyCode.G;
        public Image image;
        /// <summary>
        /// Zero-based index into atlases; a negative value or one at or past Count logs and loads
        /// nothing.
        /// </summary>
        public int atlasIndex;

        void Update()
        {
            if(Input.GetKeyDown(loadSpriteKey))
            {
                if (atlasIndex >= 0 && atlasIndex < atlases.Count)
                {
                    Sprite sprite = atlases[atlasIndex].GetSprite(spriteName);
                    if (sprite != null)
                    {
                        image.sprite = sprite;
                    }
                    else
                    {
                        // Logs the atlas index, not its name.
                        Debug.LogFormat("The sprite '{0}' does not exist in atlas '{1}'", spriteName, atlasIndex);
                    }
                }
                else
                {
                    Debug.Log("Index is out of bounds. Try again.");
                }
            }
            if(Input.GetKeyDown(removeSpriteKey))
            {
                // Only assets nothing references can be unloaded, so clear the image here before
                // pressing the collect key.
                image.sprite = null;
            }
            if(Input.GetKeyDown(garbageCollectKey))
            {
                // Unloads unreferenced assets first, then runs a managed collection.
                Resources.UnloadUnusedAssets();
                System.GC.Collect();
                Debug.Log("Garbage Collection triggered.");
            }
        }
    }
}
