/*
 * Loads a planet sprite animation asset by name through the shared asset loader on a GameObject,
 * either with a callback or as a coroutine enumerator. The callback path remembers the last
 * requested name and callback. It answers at once from a successful cached load and starts a
 * coroutine when active; otherwise it leaves the request pending for DelayedLoad to replay.
 * Starting a new coroutine stops the previous one, so only the latest callback is reached. The
 * enumerator path loads directly and does not touch this pending state.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Peltetix.SRRW.Data
{
    public class PlanetSelectSpriteAnimationLoader : AssetLoader<PlanetSelectSpriteAnimationLoader, SpriteAnimationAsset>
    {
        private string loadName;
        private Action<SpriteAnimationAsset> loadCallback;
        private bool delayedLoad; // Indicates that a load was requested while inactive
        /// <summary>
        /// Kept so a newer request can stop the previous coroutine before its callback fires.
        /// </summary>
        private Coroutine loadRoutine;

        public static void Load(GameObject gameObject, string name, Action<SpriteAnimationAsset> callback)
        {
            GetOrCreate(gameObject).Load(name, callback);
        }

        public static IEnumerator Load(GameObject gameObject, string name)
        {
            return GetOrCreate(gameObject).Load(name);
        }

        /// <summary>
        /// Replays only a request made while inactive that still has a name; Unload clears both the
        /// name and the flag, so nothing is replayed after it.
        /// </summary>
        protected override void DelayedLoad()
        {
            if (!string.IsNullOrEmpty(loadName) && delayedLoad)
            {
                Load(loadName, loadCallback);
            }
        }

        public override void Unload()
        {
            base.Unload();
            loadName = null;
            loadCallback = null;
            delayedLoad = false;
        }

        public void Load(string name, Action<SpriteAnimationAsset> callback)
        {
            if (destroyed)
            {
                return;
            }
            delayedLoad = true;
            // A cache hit needs the same name, the same callback delegate and a succeeded handle;
            // a different callback for the same name reloads.
            if (loaded && loadName == name && loadCallback == callback && currentAssetHandle.Status == AsyncOperationStatus.Succeeded)
            {
                loadCallback?.Invoke(currentAssetHandle.Result);
                return;
            }
            loadName = name;
            loadCallback = callback;
            if (active)
            {
                delayedLoad = false;
                if (loadRoutine != null)
                {
                    StopCoroutine(loadRoutine);
                }
                loadRoutine = StartCoroutine(LoadCoroutine(callback));
            }
        }

        /// <summary>
        /// Reads loadName as it stands when the coroutine starts and invokes the callback only when
        /// the handle is valid and holds a SpriteAnimationAsset.
        /// </summary>
        private IEnumerator LoadCoroutine(Action<SpriteAnimationAsset> callback)
        {
            var enumerator = LoadAddress(loadName, "PlanetSprites/" + loadName + ".asset");
            yield return enumerator;
            if (!enumerator.Current.IsValid())
            {
                yield break;
            }
            SpriteAnimationAsset asset = enumerator.Current.Result as SpriteAnimationAsset;
            if (asset == null)
            {
                yield break;
            }
            loaded = true;
            callback(asset);
        }

        /// <summary>
        /// Yields the handle and then the asset, so the caller takes the last yielded value; this
        /// path skips the destroyed check and the cache.
        /// </summary>
        public IEnumerator Load(string name)
        {
            var handle = LoadAddress(name, "PlanetSprites/" + name + ".asset");
            yield return handle;
            if (!handle.Current.IsValid())
            {
                yield break;
            }
            loaded = true;
            yield return handle.Current.Result;
        }
    }
}
