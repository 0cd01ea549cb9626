// Stand-in for Unity's UnityEngine.JsonUtility, handed on to Newtonsoft.Json with Unity's field rules
// (public and [SerializeField] fields, no properties, no dictionaries; ISerializationCallbackReceiver called;
// an asset field is written as its name and read as a path into the resources folder).
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject(json, type, Settings);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (!string.IsNullOrEmpty(json)) JsonConvert.PopulateObject(json, objectToOverwrite, Settings);
        }

        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
        };

        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override System.Collections.Generic.List<MemberInfo> GetSerializableMembers(Type objectType)
                => SerializedFields.Fields(objectType).GroupBy(f => f.Name).Select(g => g.Last()).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                var element = SerializedFields.ElementType(p.PropertyType);
                if (typeof(Object).IsAssignableFrom(p.PropertyType)) p.Converter = AssetReference;
                else if (element != null && typeof(Object).IsAssignableFrom(element)) p.ItemConverter = AssetReference;
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                contract.OnDeserializedCallbacks.Add((o, _) => SerializedFields.FillDefaults(o, 0));
                if (!objectType.IsAbstract && !objectType.IsValueType && objectType.GetConstructor(Type.EmptyTypes) == null)
                    contract.DefaultCreator = () => SerializedFields.New(objectType);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    contract.OnSerializingCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    contract.OnDeserializedCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return contract;
            }
        }

        static readonly AssetReferenceConverter AssetReference = new AssetReferenceConverter();

        // A UnityEngine.Object field inside serialized data is a path into the resources folder, or {"path": ...} inside a prefab file.
        sealed class AssetReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.String) return StandIn.LoadAsset((string)reader.Value, objectType);
                if (reader.TokenType == JsonToken.StartObject) return StandIn.PrefabReference((string)Newtonsoft.Json.Linq.JObject.Load(reader)["path"], objectType);
                reader.Skip();
                return null;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A live asset is written as its name and a missing or destroyed one as null,
                // whereas Unity writes an object reference as its instance id.
                if (value is Object o && o) writer.WriteValue(o.name); else writer.WriteNull();
            }
        }
    }
}
