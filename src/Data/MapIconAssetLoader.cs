/*
 * Loads MapIconAsset objects from MapIcons/<name>.asset, either through a callback or as a
 * coroutine. The callback form stores the requested name and callback. If the loader is inactive,
 * it leaves the request flagged as pending for the DelayedLoad override to replay. If the loader
 * is active, it restarts a single load coroutine that calls back when the asset arrives.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Peltetix.SRRW.Data
{
	public class MapIconAssetLoader : AssetLoader<MapIconAssetLoader, MapIconAsset>
	{
		public static void Load(GameObject gameObject, string name, System.Action<MapIconAsset> callback) { GetOrCreate(gameObject).Load(name, callback); }
		public static IEnumerator Load(GameObject gameObject, string name) => GetOrCreate(gameObject).Load(name);
		protected override void DelayedLoad() { if (!string.IsNullOrEmpty(loadName) && delayedLoad) Load(loadName, loadCallback); }
		public override void Unload() {
			base.Unload();
			loadName = null;
			loadCallback = null;
			delayedLoad = false;
		}

		string loadName;
		System.Action<MapIconAsset> loadCallback;
		bool delayedLoad;
		Coroutine loadCoroutine;

		public void Load(string name, System.Action<MapIconAsset> callback) {
			if (destroyed) return;
			delayedLoad = true;

			// Repeating the same name and callback after a successful load calls back at once with
			// the held result.
			if (loaded && loadName == name && loadCallback == callback && currentAssetHandle.Status == AsyncOperationStatus.Succeeded) {
				loadCallback(currentAssetHandle.Result);
				return;
			}

			loadName = name;
			loadCallback = callback;
			if (active) {
				delayedLoad = false;
				// Only one load runs at a time: an earlier request's coroutine is stopped, so its
				// callback never fires.
				if (loadCoroutine != null) StopCoroutine(loadCoroutine);
				loadCoroutine = StartCoroutine(LoadCoroutine(callback));
			}
		}

		IEnumerator LoadCoroutine(System.Action<MapIconAsset> callback) {
			var handle = LoadAddress(loadName, "MapIcons/" + loadName + ".asset");
			yield return handle;
			if (!handle.Current.IsValid()) yield break;

			var asset = handle.Current.Result as MapIconAsset;
			if (asset == null) yield break;

			loaded = true;
			callback(asset);
		}

		public IEnumerator Load(string name) {
			var handle = LoadAddress(name, "MapIcons/" + name + ".asset");
			yield return handle;
			if (!handle.Current.IsValid()) yield break;
			loaded = true;
			yield return handle.Current.Result;
		}
	}
}
