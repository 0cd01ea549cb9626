/*
 * Loads MapAnimationSequenceAsset objects through Addressables from
 * MapAnimationSequences/<name>.asset, using one loader component that is added on demand to each
 * map composition's game object. The static Load and Unload find or add that component. Load is a
 * coroutine: it first checks that the address resolves, then loads the asset, records its handle
 * and, on success, yields the asset as its final value. Valid recorded handles are released on
 * Unload and again when the component is destroyed.
 */
using Peltetix.SRRW.Graphics;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Peltetix.SRRW.Data
{
    public class MapAnimationSequenceAssetLoader : MonoBehaviour
    {
        public static IEnumerator Load(MapComposition mapComposition, string name) => GetOrCreate(mapComposition).Load(name);
        public static void Unload(MapComposition mapComposition) => GetOrCreate(mapComposition).Unload();
        static MapAnimationSequenceAssetLoader GetOrCreate(MapComposition mapComposition) {
            var loader = mapComposition.gameObject.GetComponent<MapAnimationSequenceAssetLoader>();
            if (loader == null) loader = mapComposition.gameObject.AddComponent<MapAnimationSequenceAssetLoader>();
            return loader;
        }

        public void Unload() {
            foreach (var handle in handles)
                if (handle.IsValid()) Addressables.Release(handle);
        }

        bool destroyed;
        List<AsyncOperationHandle<MapAnimationSequenceAsset>> handles = new List<AsyncOperationHandle<MapAnimationSequenceAsset>>();

        IEnumerator Load(string name) {
            // Once OnDestroy has run, the coroutine ends without a value, so callers receive no
            // asset.
            if (destroyed) yield break;
            var address = "MapAnimationSequences/" + name + ".asset";

            var locationHandle = Addressables.LoadResourceLocationsAsync(address, typeof(MapAnimationSequenceAsset));
            yield return locationHandle;
            // A missing address is logged and ends the coroutine before any asset load starts; the
            // location handle is released on both paths.
            if (locationHandle.Result.Count == 0) {
                Debug.LogErrorFormat("No MapAnimationSequenceAsset found for address: {0}", address);
                Addressables.Release(locationHandle);
                yield break;
            }
            Addressables.Release(locationHandle);

            var assetHandle = Addressables.LoadAssetAsync<MapAnimationSequenceAsset>(address);
            handles.Add(assetHandle);
            yield return assetHandle;
            if (assetHandle.Status != AsyncOperationStatus.Succeeded) yield break;
            yield return assetHandle.Result;
        }

        void OnDestroy() {
            destroyed = true;
            Unload();
        }
    }
}
