// Stand-in for Unity's prefab files: a GameObject hierarchy read from a JSON file in the resources folder (StandIn.LoadAsset).
// An object is {"name", "active", "position" (local), "layer" (a layer name), "components": [{"type": full type name, "fields": {serialized
// fields}}], "children": [objects]}. A reference field (or list item) is a string naming an asset in the resources folder,
// or {"path": "child/grandchild"} naming an object inside the prefab ("" the root), the field's type picking the
// component on it, as a prefab file's fileID does. Fields not written keep their defaults, as in Unity; no wiring.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static partial class StandIn
    {
        [ThreadStatic] static GameObject prefabRoot;

        static GameObject LoadPrefab(string json, string name)
        {
            var parts = new List<(Component, JToken)>();
            var outer = prefabRoot;
            suspended++;
            try
            {
                var root = prefabRoot = BuildPrefabObject(JObject.Parse(json), null, name, parts);
                SetScene(root, null);
                foreach (var (component, fields) in parts)
                    JsonUtility.FromJsonOverwrite(fields?.ToString() ?? "{}", component);
                return root;
            }
            finally { prefabRoot = outer; suspended--; }
        }

        static GameObject BuildPrefabObject(JObject data, Transform parent, string name, List<(Component, JToken)> parts)
        {
            var go = new GameObject((string)data["name"] ?? name);
            if (parent != null) go.transform.SetParent(parent, false);
            if (data["active"] != null && !(bool)data["active"]) go.SetActiveRaw(false);
            if (data["position"] != null) go.transform.localPosition = JsonUtility.FromJson<Vector3>(data["position"].ToString());
            if (data["layer"] != null) go.layer = LayerMask.NameToLayer((string)data["layer"]);
            foreach (JObject c in data["components"] ?? new JArray())
            {
                var type = FindType((string)c["type"]) ?? throw new ArgumentException("prefab " + name + ": no component type " + c["type"]);
                var component = go.GetComponent(type) ?? go.AddComponent(type);   // (a transform, or one a RequireComponent added)
                if (!(component is Transform)) parts.Add((component, c["fields"]));
            }
            foreach (JObject child in data["children"] ?? new JArray())
                BuildPrefabObject(child, go.transform, null, parts);
            return go;
        }

        static Type FindType(string fullName) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);

        // A {"path": ...} reference read while a prefab file is loading: the object at that path, or its component of the type.
        internal static Object PrefabReference(string path, Type type)
        {
            if (prefabRoot == null || path == null) return null;
            var t = path == "" ? prefabRoot.transform : prefabRoot.transform.Find(path);
            if (t == null) return null;
            if (type == typeof(GameObject)) return t.gameObject;
            return typeof(Transform).IsAssignableFrom(type) ? t : t.gameObject.GetComponent(type);
        }
    }
}
