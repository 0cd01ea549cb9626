/*
 * Base MonoBehaviour that keeps at most one Addressables asset of type TAsset loaded per
 * GameObject, with TLoader naming the concrete subclass so the static helpers can find or add it.
 * A subclass runs LoadAddress as a nested coroutine and reads the handle it yields; Unload, also
 * run on destroy, releases that handle, and OnEnable calls the DelayedLoad hook.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.Rendering;

namespace Peltetix.SRRW.Data
{
	public abstract class AssetLoader<TLoader, TAsset> : MonoBehaviour where TLoader : AssetLoader<TLoader, TAsset> where TAsset : Object
	{
		protected bool active;
		protected bool destroyed;
		protected bool loaded;
		protected string currentAssetName;
		protected AsyncOperationHandle<TAsset> currentAssetHandle;

		/// <summary>
		/// Adds the loader component if it is missing, and returns null unless a valid handle is
		/// held.
		/// </summary>
		public static string GetCurrentAssetName(GameObject gameObject)
		{
			var loader = GetOrCreate(gameObject);
			if (loader.currentAssetHandle.IsValid())
				return loader.currentAssetName;

			return null;
		}

		public static void Unload(GameObject gameObject)
		{
			GetOrCreate(gameObject).Unload();
		}

		protected static TLoader GetOrCreate(GameObject gameObject)
		{
			var loader = gameObject.GetComponent<TLoader>();
			if (loader == null)
				loader = gameObject.AddComponent<TLoader>();

			return loader;
		}

		#region Methods

		protected virtual void DelayedLoad()
		{
		}

		#endregion

		#region Coroutines

		/// <summary>
		/// Loading a different name first unloads the old asset; a repeat call for the same name
		/// while the handle is still valid yields that existing handle instead of loading twice.
		/// </summary>
		protected IEnumerator<AsyncOperationHandle> LoadAddress(string name, string address)
		{
			if (!string.IsNullOrEmpty(currentAssetName) && currentAssetName != name)
				Unload();

			currentAssetName = name;

			// Only get assets of the requested type, as there are assets of other types that share the same name.
			var locationHandle = Addressables.LoadResourceLocationsAsync(address, typeof(TAsset));
			yield return locationHandle;
			if (locationHandle.Result.Count == 0)
			{
				Debug.LogWarningFormat("No {0} found for address: {1}", typeof(TAsset).Name, address);
				yield break;
			}

			Addressables.Release(locationHandle);
			if (currentAssetHandle.IsValid())
			{
				yield return currentAssetHandle;
				yield break;
			}

			// Storing the handle before yielding lets a concurrent call for the same name reuse it
			// and lets Unload release it mid-load.
			var assetHandle = Addressables.LoadAssetAsync<TAsset>(address);
			currentAssetHandle = assetHandle;
			yield return assetHandle;

            // Make sure the correct asset name is still valid.
            if (name != currentAssetName)
                yield break;

            if (currentAssetHandle.Status != AsyncOperationStatus.Succeeded)
				yield break;

            yield return assetHandle;
		}

		#endregion

		#region Unity events

		/// <summary>
		/// Resetting the handle to default makes IsValid false, so calling Unload again does not
		/// release it a second time.
		/// </summary>
		public virtual void Unload()
		{
			currentAssetName = null;
			if (currentAssetHandle.IsValid())
			{
				Addressables.Release(currentAssetHandle);
				currentAssetHandle = default;
			}

			loaded = false;
		}

		private void OnEnable()
		{
			active = true;
			DelayedLoad();
		}

		private void OnDisable()
		{
			active = false;
		}

		protected virtual void OnDestroy()
		{
			active = false;
			destroyed = true;
			Unload();
		}

		#endregion
	}
}
