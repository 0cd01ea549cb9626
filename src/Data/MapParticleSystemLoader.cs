/*
 * Loads a prefab from MapParticleSystems/<name>.prefab and passes its ParticleSystem component,
 * along with a map area, to a callback. A request made while the loader is inactive is stored and
 * flagged as pending for the DelayedLoad override to replay. While the loader is active, a new
 * request stops any running load coroutine and starts a new one, so only the latest request calls
 * back.
 */
using Peltetix.SRRW.Data;
using System.Collections;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Peltetix.SRRW.Data
{
	public class MapParticleSystemLoader : AssetLoader<MapParticleSystemLoader, GameObject>
	{
		public static void Load(GameObject gameObject, string name, Engine.Map.MapArea mapArea, System.Action<Engine.Map.MapArea, ParticleSystem> callback) { GetOrCreate(gameObject).Load(name, mapArea, callback); }
		protected override void DelayedLoad() { if (!string.IsNullOrEmpty(loadName) && delayedLoad) Load(loadName, loadMapArea, loadCallback); }
		public override void Unload() {
			base.Unload();
			loadName = null;
			loadMapArea = null;
			loadCallback = null;
			delayedLoad = false;
		}

		string loadName;
		Engine.Map.MapArea loadMapArea;
		System.Action<Engine.Map.MapArea, ParticleSystem> loadCallback;
		bool delayedLoad;
		Coroutine loadRoutine;

		public void Load(string name, Engine.Map.MapArea mapArea, System.Action<Engine.Map.MapArea, ParticleSystem> callback) {
			if (destroyed) return;
			delayedLoad = true;

			// An identical request after a successful load calls back at once from the held
			// result; if the prefab lacks a ParticleSystem, it returns without calling back.
			if (loaded && loadName == name && loadMapArea == mapArea && loadCallback == callback) {
				if (currentAssetHandle.Status == AsyncOperationStatus.Succeeded) {
					var system = currentAssetHandle.Result.GetComponent<ParticleSystem>();
					if (system != null) {
						loadCallback(loadMapArea, system);
					}
				}
				return;
			}

			loadName = name;
			loadMapArea = mapArea;
			loadCallback = callback;

			if (active) {
				delayedLoad = false;
				if (loadRoutine != null) StopCoroutine(loadRoutine);
				// The area and callback are passed in as arguments, so this coroutine uses the
				// values from this request.
				loadRoutine = StartCoroutine(LoadCoroutine(mapArea, callback));
			}
		}

		IEnumerator LoadCoroutine(Engine.Map.MapArea mapArea, System.Action<Engine.Map.MapArea, ParticleSystem> callback) {
			var handle = LoadAddress(loadName, "MapParticleSystems/" + loadName + ".prefab");
			yield return handle;
			if (!handle.Current.IsValid()) yield break;

			var gameObject = handle.Current.Result as GameObject;
			if (gameObject == null) yield break;

			var system = gameObject.GetComponent<ParticleSystem>();
			// A prefab without a ParticleSystem ends the load without a callback and leaves loaded
			// unchanged.
			if (system == null) yield break;

			loaded = true;
			callback(mapArea, system);
		}
	}
}
