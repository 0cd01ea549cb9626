/*
 * Loads a TimelineAsset for a named cutscene onto a GameObject through the shared AssetLoader,
 * returning a coroutine whose final yielded value is the asset.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.Timeline;
using UnityEngine.Rendering;

namespace Peltetix.SRRW.Data
{
	public class CutsceneTimelineLoader : AssetLoader<CutsceneTimelineLoader, TimelineAsset>
	{
		private string loadName;

		#region Methods

		public static IEnumerator Load(GameObject gameObject, string name)
		{
			return GetOrCreate(gameObject).Load(name);
		}

		public override void Unload()
		{
            base.Unload();
			loadName = null;
			StopCoroutine(nameof(Load));
		}

		#endregion

		#region Coroutines

		/// <summary>
		/// A repeat request for the loaded name yields the cached result at once; otherwise it
		/// waits until the component is enabled and quits if a later Load or Unload changed
		/// loadName meanwhile. Name "intro" becomes address "CutsceneTimelines/intro.playable".
		/// </summary>
		private IEnumerator Load(string name)
		{
			if (destroyed)
				yield break;

			if (loaded && loadName == name)
			{
				if (currentAssetHandle.Status == AsyncOperationStatus.Succeeded)
					yield return currentAssetHandle.Result;
			}
			else
			{
				loadName = name;

				yield return new WaitUntil(IsActive);
				if (loadName != name)
					yield break;

				string address = "CutsceneTimelines/" + name + ".playable";
				var handle = LoadAddress(name, address);
				yield return handle;

				if (!handle.Current.IsValid() || !(handle.Current.Result is TimelineAsset))
					yield break;

				loaded = true;
				yield return handle.Current.Result;
			}
		}

		private bool IsActive()
		{
			return active;
		}

		#endregion
	}
}
