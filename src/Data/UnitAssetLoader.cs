/*
 * Loads a unit asset by name through Addressables, then the requested sub-assets it references,
 * copies each loaded sub-asset's values onto it and passes it to a callback. The static Load and
 * Unload find or add one loader component on a GameObject and forward to it. The instance holds
 * one unit handle and five sub-asset handles indexed by SubAsset, releasing old ones before
 * replacing them. A request made while inactive is stored and replayed by OnEnable, and
 * currentUnitAssetName acts as a cancel check after every wait in the coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace Peltetix.SRRW.Data {
    public class UnitAssetLoader : MonoBehaviour {
        public delegate void AssetLoadedCallback(UnitAsset unitAsset);

        /// <summary>
        /// Must equal the number of SubAsset values, since handles are indexed by casting a
        /// SubAsset to int, UI 0 through Recruitment 4.
        /// </summary>
        private const int SUB_ASSET_COUNT = 5;

        public enum SubAsset {
            UI,
            Map,
            Combat,
            Camping,
            Recruitment
        }

        private bool active;
        private bool loaded;

        private string currentUnitAssetName;
        private AsyncOperationHandle<UnitAsset> currentUnitAssetHandle;

        /// <summary>
        /// Default handles are invalid, which is how empty slots are marked for both releasing and
        /// waiting.
        /// </summary>
        private AsyncOperationHandle[] currentSubAssetHandles = new AsyncOperationHandle[SUB_ASSET_COUNT];

        private string loadName;
        private AssetLoadedCallback loadCallback;
        private SubAsset[] loadSubAssets;

        private Coroutine loadCoroutine;

        public static void Load(GameObject gameObject, string name, AssetLoadedCallback callback, params SubAsset[] subAssets) {
            var unitAssetLoader = GetOrCreate(gameObject);
            unitAssetLoader.Load(name, callback, subAssets);
        }

        public static void Unload(GameObject gameObject) {
            var unitAssetLoader = GetOrCreate(gameObject);
            unitAssetLoader.Unload();
        }

        private static UnitAssetLoader GetOrCreate(GameObject gameObject) {
            var unitAssetLoader = gameObject.GetComponent<UnitAssetLoader>();
            if(unitAssetLoader == null) {
                unitAssetLoader = gameObject.AddComponent<UnitAssetLoader>();
            }
            return unitAssetLoader;
        }

        public void Load(string name, AssetLoadedCallback callback, params SubAsset[] subAssets) {
            // A repeat needs all three to match: strings by value, delegates by invocation list
            // and arrays by reference, so a fresh params list never matches. OnEnable passes back
            // the stored array, so re-enabling a loaded component lands here and just invokes the
            // callback again with the cached result.
            if(loaded && name == loadName && callback == loadCallback && subAssets == loadSubAssets) {
                if(currentUnitAssetHandle.Status == AsyncOperationStatus.Succeeded && loadCallback != null) {
                    loadCallback(currentUnitAssetHandle.Result);
                }
                return;
            } 

            // A new name drops everything from the old unit; the same name keeps current handles
            // for the coroutine to release and replace.
            if(currentUnitAssetName != name) {
                Unload();
                currentUnitAssetName = name;
            }
            loadName = name;
            loadCallback = callback;
            loadSubAssets = subAssets;

            // When inactive the request is only stored for OnEnable; stopping the previous
            // coroutine keeps two loads from writing the shared handles at once.
            if(active) {
                if(loadCoroutine != null) {
                    StopCoroutine(loadCoroutine);
                }
                loadCoroutine = StartCoroutine(LoadCoroutine(name, callback, subAssets));
            }
        }

        public IEnumerator LoadCoroutine(string name, AssetLoadedCallback callback, params SubAsset[] subAssets) {

            // Built from currentUnitAssetName, which Load has already set to name; for a unit
            // named Ranger this is Units/Ranger.asset.
            var assetAddress = $"Units/{currentUnitAssetName}.asset";

            // Looking up locations first lets a missing unit be logged and the load stop before
            // any handle is replaced.
            var locationHandle = Addressables.LoadResourceLocationsAsync(assetAddress, typeof(UnitAsset));
            yield return locationHandle;

            if(locationHandle.Result.Count == 0) {
                Debug.LogErrorFormat("No UnitAsset found for {0}.", currentUnitAssetName);
                yield break;
            }
            Addressables.Release(locationHandle);

            if(currentUnitAssetHandle.IsValid()) {
                Addressables.Release(currentUnitAssetHandle);
            }
            currentUnitAssetHandle = Addressables.LoadAssetAsync<UnitAsset>(assetAddress);
            yield return currentUnitAssetHandle;

            // Load or Unload may have changed currentUnitAssetName during the wait; the stale
            // request then stops without touching sub-assets or calling back.
            if(name != currentUnitAssetName) {
                yield break;
            }

            if(currentUnitAssetHandle.Status != AsyncOperationStatus.Succeeded) {
                yield break;
            }

            var unitAsset = currentUnitAssetHandle.Result;

            // Clears every slot, not just requested ones, so a sub-asset requested last time but
            // not now is released.
            for(int i = 0; i < SUB_ASSET_COUNT; i++) {
                if(currentSubAssetHandles[i].IsValid()) {
                    Addressables.Release(currentSubAssetHandles[i]);
                    currentSubAssetHandles[i] = new AsyncOperationHandle();
                }
            }

            // All loads start before the wait so they run together; an invalid runtime key leaves
            // its slot invalid, and the wait and copy steps skip it.
            foreach(var subAsset in subAssets) {
                switch(subAsset)
                {
                    case SubAsset.UI:
                        if(unitAsset.ui.RuntimeKeyIsValid()) {
                            var handle = unitAsset.ui.LoadAssetAsync();
                            currentSubAssetHandles[(int) subAsset] = handle;
                        }
                        break;
                    case SubAsset.Map:
                        if(unitAsset.map.RuntimeKeyIsValid()) {
                            var handle = unitAsset.map.LoadAssetAsync();
                            currentSubAssetHandles[(int) subAsset] = handle;
                        }
                        break;
                    case SubAsset.Combat:
                        if(unitAsset.combat.RuntimeKeyIsValid()) {
                            var handle = unitAsset.combat.LoadAssetAsync();
                            currentSubAssetHandles[(int) subAsset] = handle;
                        }
                        break;
                    case SubAsset.Camping:
                        if(unitAsset.camping.RuntimeKeyIsValid()) {
                            var handle = unitAsset.camping.LoadAssetAsync();
                            currentSubAssetHandles[(int) subAsset] = handle;
                        }
                        break;
                    case SubAsset.Recruitment:
                        if(unitAsset.recruitment.RuntimeKeyIsValid()) {
                            var handle = unitAsset.recruitment.LoadAssetAsync();
                            currentSubAssetHandles[(int) subAsset] = handle;
                        }
                        break;
                } 
            }

            yield return new SubAssetYieldInstruction(currentSubAssetHandles);

            if(name != currentUnitAssetName) {
                yield break;
            }
            
            // Only valid, Succeeded slots are copied; a failed sub-asset is skipped and the
            // callback still runs with that area's fields as they were.
            foreach(var subAsset in subAssets) {
                if(currentSubAssetHandles[(int) subAsset].IsValid() && currentSubAssetHandles[(int) subAsset].Status == AsyncOperationStatus.Succeeded)
                {
                switch(subAsset)
                {
                    case SubAsset.UI:
                        (currentSubAssetHandles[(int) subAsset].Result as UnitUISubAsset).CopyValuesTo(unitAsset);
                        break;
                    case SubAsset.Map:
                        (currentSubAssetHandles[(int) subAsset].Result as UnitMapSubAsset).CopyValuesTo(unitAsset);
                        break;
                    case SubAsset.Combat:
                        (currentSubAssetHandles[(int) subAsset].Result as UnitCombatSubAsset).CopyValuesTo(unitAsset);
                        break;
                    case SubAsset.Camping:
                        (currentSubAssetHandles[(int) subAsset].Result as UnitCampingSubAsset).CopyValuesTo(unitAsset);
                        break;
                    case SubAsset.Recruitment:
                        (currentSubAssetHandles[(int) subAsset].Result as UnitRecruitmentSubAsset).CopyValuesTo(unitAsset);
                        break;
                }
                }
            }

            loaded = true;

            if(callback != null) {
                callback(unitAsset);
            }

            yield break;
        }


        /// <summary>
        /// Nulling the name makes a running coroutine stop at its next check; handles reset to
        /// defaults after release so they are not released twice.
        /// </summary>
        public void Unload() {
            currentUnitAssetName = null;
            if(currentUnitAssetHandle.IsValid()) {
                Addressables.Release(currentUnitAssetHandle);
                currentUnitAssetHandle = new AsyncOperationHandle<UnitAsset>();
            }
            for(int i = 0; i < SUB_ASSET_COUNT; i++)
            {
                if(currentSubAssetHandles[i].IsValid()) {
                    Addressables.Release(currentSubAssetHandles[i]);
                    currentSubAssetHandles[i] = new AsyncOperationHandle();
                }
            }
            loadName = null;
            loadCallback = null;
            loadSubAssets = null;
            loaded = false;
        }

        /// <summary>
        /// Replays a stored request; after a finished load this takes the repeat path in Load.
        /// </summary>
        void OnEnable() {
            active = true;
            if(!String.IsNullOrEmpty(loadName)) {
                Load(loadName, loadCallback, loadSubAssets);
            }
        }

        void OnDisable() {
            active = false;
        }

        void OnDestroy() {
            active = false;
            Unload();
        }

        /// <summary>
        /// Holds the loader's own handle array, not a copy, so it sees slots as the coroutine sets
        /// them.
        /// </summary>
        public class SubAssetYieldInstruction : CustomYieldInstruction
        {
            private AsyncOperationHandle[] subAssetHandles;

            public SubAssetYieldInstruction(AsyncOperationHandle[] subAssetHandles) {
                this.subAssetHandles = subAssetHandles;
            }

            /// <summary>
            /// Polled by Unity each frame; invalid slots count as done. Example: UI and Combat
            /// requested, UI done, Combat running gives true; once Combat finishes it gives false.
            /// </summary>
            public override bool keepWaiting 
            {
                get {
                    for(int i = 0; i < SUB_ASSET_COUNT; i++)
                    {
                        if(subAssetHandles[i].IsValid() && !subAssetHandles[i].IsDone) {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
    }
}
