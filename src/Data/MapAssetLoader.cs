/*
 * Coroutine that loads a MapAsset from Maps/<name>.asset through the AssetLoader base and yields
 * the asset as its final value on success.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Peltetix.SRRW.Data
{
	public class MapAssetLoader : AssetLoader<MapAssetLoader, MapAsset>
	{
		public static IEnumerator Load(GameObject gameObject, string name) => GetOrCreate(gameObject).Load(name);
		public override void Unload() {
			base.Unload();
			loadName = null;
			StopCoroutine("Load");
		}

		string loadName;
		IEnumerator Load(string name) {
			if (destroyed) yield break;

			// Asking again for the name already loaded yields the held result without loading it
			// again.
			if (loaded && loadName == name) {
				if (currentAssetHandle.Status == AsyncOperationStatus.Succeeded)
					yield return currentAssetHandle.Result;
				yield break;
			}

			loadName = name;
			yield return new WaitUntil(IsActive);

			// A newer request made during the wait replaces loadName, so this older request ends
			// here.
			if (loadName != name) yield break;
			var handle = LoadAddress(name, "Maps/" + name + ".asset");
			yield return handle;
			if (!handle.Current.IsValid() || !(handle.Current.Result is MapAsset)) yield break;

			loaded = true;
			yield return handle.Current.Result;
		}

		bool IsActive() { return active; }
	}
}
