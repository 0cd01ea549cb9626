// Stand-in for Unity's UnityEngine.AddressableAssets (Addressables, AssetReference, AssetReferenceT<T>): loads by key from the shipped resources through StandIn.LoadAsset; a missing asset gives a failed handle.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The resources path of a key: "Units/foo.asset" gives "Units/foo".</summary>
        static string PathOf(object key)
        {
            string path = key is IResourceLocation location ? location.InternalId : key is AssetReference reference ? reference.RuntimeKey as string : key as string;
            if (string.IsNullOrEmpty(path)) return path;
            int slash = path.LastIndexOf('/'), dot = path.LastIndexOf('.');
            // The extension is dropped to form a resources path, whereas Addressables matches the
            // whole key against its catalog.
            return dot > slash ? path.Substring(0, dot) : path;
        }

        static object Load(string path, Type type) => string.IsNullOrEmpty(path) ? null : StandIn.LoadAsset(path, type);

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string path = PathOf(key);
            return new AsyncOperationHandle<TObject>(new AsyncOp(path, () => Load(path, typeof(TObject)) is TObject asset ? (object)asset : null));
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            string path = PathOf(key);
            return new AsyncOperationHandle<IList<IResourceLocation>>(new AsyncOp(path, () =>
            {
                var locations = new List<IResourceLocation>();
                // The stub loads the asset itself to see whether the key exists, where
                // Addressables looks the key up in its catalog without loading anything.
                if (Load(path, type ?? typeof(Object)) != null)
                    locations.Add(new ResourceLocation { InternalId = path, PrimaryKey = key as string ?? path, ResourceType = type });
                return locations;
            }));
        }

        /// <summary>
        /// Releasing an asset object does nothing in this stub, unlike Addressables, which lowers
        /// the reference count of the operation that loaded that asset.
        /// </summary>
        public static void Release<TObject>(TObject obj) { }
        public static void Release(AsyncOperationHandle handle) { if (handle.op != null) handle.op.released = true; }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { if (handle.op != null) handle.op.released = true; }
    }

    /// <summary>A reference to an addressable asset; its key (m_AssetGUID) is the asset's resources path. In data it is that path as a string (or {"m_AssetGUID": path}).</summary>
    [Serializable, JsonConverter(typeof(AssetReferenceConverter))]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID = "";

        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid; }

        public string AssetGUID => m_AssetGUID;
        public virtual object RuntimeKey => m_AssetGUID;
        /// <summary>
        /// Any non-empty key counts as valid here, unlike Addressables, which requires the key to
        /// parse as a GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>() => Addressables.LoadAssetAsync<TObject>(RuntimeKey);
        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }

    sealed class AssetReferenceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(AssetReference).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            string guid = token.Type == JTokenType.Object ? (string)token["m_AssetGUID"] : token.Type == JTokenType.String ? (string)token : null;
            return Activator.CreateInstance(objectType, guid ?? "");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((AssetReference)value).AssetGUID);
    }
}
