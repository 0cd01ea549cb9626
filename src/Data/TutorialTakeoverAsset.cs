/*
 * Holds the pages of a tutorial takeover and loads or releases such assets through Addressables.
 * Load starts an asynchronous load and returns its handle. The caller keeps that handle and later
 * passes it to Unload.
 */
using Peltetix.SRRW.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Peltetix.SRRW.Data
{
  [CreateAssetMenu(fileName = "Tutorial Takeover Asset", menuName = "SR/UI/TutorialTakeoverAsset", order = 1000)]
  public class TutorialTakeoverAsset : ScriptableObject
  {
    public List<TutorialTakeoverPage> pages;

    public static AsyncOperationHandle<TutorialTakeoverAsset> Load(string name, Action<AsyncOperationHandle<TutorialTakeoverAsset>> loadCompleteCallback)
    {
      // A callback and a non-empty name are both required. Otherwise nothing is loaded and the
      // returned default handle is not valid.
      if (loadCompleteCallback != null && !string.IsNullOrEmpty(name))
      {
        AsyncOperationHandle<TutorialTakeoverAsset> operation = Addressables.LoadAssetAsync<TutorialTakeoverAsset>("TutorialTakeovers/" + name + ".asset");
        operation.Completed += loadCompleteCallback;
        return operation;
      }
      else
      {
        Debug.LogError("Will not load asset file as no loadCompleteCallback was specified.");
        return default(AsyncOperationHandle<TutorialTakeoverAsset>);
      }
    }

    public static void Unload(AsyncOperationHandle<TutorialTakeoverAsset> operation)
    {
      // The IsValid check lets the default handle from a rejected Load pass through without
      // calling Release.
      if (operation.IsValid())
      {
        Addressables.Release(operation);
      }
    }
  }
}
