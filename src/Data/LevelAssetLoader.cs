/*
 * Loads a LevelAsset by name from the "Levels/" address and passes it to a callback. The static
 * Load gets or creates the loader on a GameObject and forwards the request. While the loader is
 * inactive, the request is kept and DelayedLoad replays it. While active, a coroutine performs the
 * load and replaces any running one. Repeating a successful request with the same name and
 * callback reuses the current handle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

// warning CS0618: 'UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject>.Result' is obsolete: 'This property is obsolete. Use Status and Convert or ConvertToAssetReference instead.'
#pragma warning disable 618
namespace Peltetix.SRRW.Data
{
    /// <summary>
    /// A translation asset loader for level assets, i.e. containers that include the visual sauce
    /// for each level, including environment sprites and more.
    /// </summary>
    public class LevelAssetLoader : AssetLoader<LevelAssetLoader, LevelAsset>
    {
        string loadName;
        Action<LevelAsset> loadCallback;
        bool delayedLoad = false;
        Coroutine loadRoutine;

        public static void Load(GameObject gameObject, string name, Action<LevelAsset> callback = null)
        {
            LevelAssetLoader instance = AssetLoader<LevelAssetLoader, LevelAsset>.GetOrCreate(gameObject);
            instance.Load(name, callback);
        }

        protected override void DelayedLoad()
        {
            // Only a request stored while inactive is replayed; Unload clears the name and flag,
            // so nothing is replayed afterward.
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

        public void Load(string name, Action<LevelAsset> callback)
        {
            if (destroyed)
            {
                return;
            }

            // Set before the early return so an inactive request stays pending; cleared below once
            // a coroutine starts.
            delayedLoad = true;
            // Callbacks are compared by delegate equality, so the same name with another callback
            // starts a fresh load.
            if (loaded && loadName == name && loadCallback == callback)
            {
                if (currentAssetHandle.Status == AsyncOperationStatus.Succeeded)
                {
                    if (loadCallback != null)
                    {
                        loadCallback(currentAssetHandle.Result);
                    }
                }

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
                // The coroutine reads the name from loadName but uses the callback passed here.
                loadRoutine = StartCoroutine(LoadCoroutine(callback));
            }
        }

        IEnumerator LoadCoroutine(Action<LevelAsset> callback)
        {
            IEnumerator<AsyncOperationHandle> loadEnumerator = LoadAddress(loadName, "Levels/" + loadName + ".asset");
            yield return loadEnumerator;

            // An invalid handle ends the load without calling the callback.
            if (!loadEnumerator.Current.IsValid())
            {
                yield break;
            }

            LevelAsset loadedLevelAsset = loadEnumerator.Current.Result as LevelAsset;

            // Only a non-null result sets loaded, but the callback still runs and receives null.
            if (loadedLevelAsset != null)
            {
                loaded = true;
            }

            if (callback != null)
            {
                callback(loadedLevelAsset);
            }
        }
    }
}

#pragma warning restore 618
