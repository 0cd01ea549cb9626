/*
 * Loads a music playlist asset by name through the shared asset loader on a GameObject and returns
 * an enumerator that a coroutine must run. The enumerator yields the loaded AudioClipPlaylistAsset
 * as its last value. A repeat request for the loaded name reuses the current handle. A request
 * made while inactive waits for activation and is dropped if another name was requested or Unload
 * ran meanwhile.
 */
using System.Collections;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    public class MusicPlaylistAssetLoader : AssetLoader<MusicPlaylistAssetLoader, AudioClipPlaylistAsset>
    {
        private string loadName;

        public static IEnumerator Load(GameObject gameObject, string name)
        {
            return GetOrCreate(gameObject).Load(name);
        }

        public override void Unload()
        {
            base.Unload();
            // Clearing loadName makes any Load still waiting for activation give up once it wakes.
            loadName = null;
            StopCoroutine("Load");
        }

        private IEnumerator Load(string name)
        {
            if (destroyed)
            {
                yield break;
            }
            // For the name already loaded, the existing result is yielded only if its handle
            // succeeded; otherwise nothing is yielded.
            if (loaded && loadName == name)
            {
                if (currentAssetHandle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    yield return currentAssetHandle.Result;
                }
                yield break;
            }
            // Recorded before waiting so a newer request or Unload can overwrite it; the check
            // after the wait then abandons this stale request.
            loadName = name;
            yield return new WaitUntil(IsActive);
            if (loadName != name)
            {
                yield break;
            }
            var handle = LoadAddress(name, "MusicPlaylists/" + name + ".asset");
            yield return handle;
            // Yields nothing and leaves loaded unset when the handle is invalid or holds another
            // asset type.
            if (!handle.Current.IsValid() || !(handle.Current.Result is AudioClipPlaylistAsset))
            {
                yield break;
            }
            loaded = true;
            yield return handle.Current.Result;
        }

        private bool IsActive()
        {
            return active;
        }
    }
}
