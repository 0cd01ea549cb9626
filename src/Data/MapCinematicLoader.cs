/*
 * Coroutine that loads a TimelineAsset from MapCinematics/<name>.playable through the AssetLoader
 * base, waiting until the loader is active before it starts loading.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Timeline;

namespace Peltetix.SRRW.Data
{
	public class MapCinematicLoader : AssetLoader<MapCinematicLoader, TimelineAsset>
	{
		public static IEnumerator Load(GameObject gameObject, string name) => GetOrCreate(gameObject).Load(name);
		public override void Unload() {
			base.Unload();
			// Clearing loadName stops the next request, even one for the same name, from taking
			// the cached path.
			loadName = null;
			StopCoroutine("Load");
		}

		string loadName;
		IEnumerator Load(string name) {
			if (destroyed) yield break;

			if (loaded && loadName == name) {
				if (currentAssetHandle.Status == AsyncOperationStatus.Succeeded)
					yield return currentAssetHandle.Result;
				yield break;
			}

			loadName = name;
			yield return new WaitUntil(IsActive);

			if (loadName != name) yield break;
			var handle = LoadAddress(name, "MapCinematics/" + name + ".playable");
			yield return handle;
			// An invalid handle, or a result that is not a TimelineAsset, ends the coroutine
			// without a value and leaves loaded unchanged.
			if (!handle.Current.IsValid() || !(handle.Current.Result is TimelineAsset)) yield break;

			loaded = true;
			yield return handle.Current.Result;
		}

		bool IsActive() { return active; }
	}
}
