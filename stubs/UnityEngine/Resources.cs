// Stand-in for Unity's UnityEngine.Resources, and the engine's asset loading from the shipped resources folder
// (StandIn.LoadAsset, also used by the Addressables stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => (T)StandIn.LoadAsset(path, typeof(T));
        public static Object Load(string path) => StandIn.LoadAsset(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => StandIn.LoadAsset(path, systemTypeInstance);
        public static void UnloadAsset(Object assetToUnload) => StandIn.UnloadAsset(assetToUnload);
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }

    public static partial class StandIn
    {
        static readonly Dictionary<(string, Type), Object> loadedAssets = new Dictionary<(string, Type), Object>();

        static string FindResourceFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var full = Path.Combine(ResourcesRoot, path.Replace('\\', '/'));
            if (File.Exists(full)) return full;
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var name = Path.GetFileName(full);
            return Directory.EnumerateFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault();
        }

        // A TextAsset from any text file; a ScriptableObject from a JSON file of its serialized fields; a prefab (GameObject
        // or component) from a prefab file (Prefabs.cs), else as a wired scene-less object; any other asset type as a blank placeholder. Null without a file.
        public static Object LoadAsset(string path, Type type)
        {
            var file = FindResourceFile(path);
            if (file == null) return null;
            var key = (Path.GetFullPath(file), type);
            if (loadedAssets.TryGetValue(key, out var cached) && cached) return cached;
            string name = Path.GetFileNameWithoutExtension(file);
            Object asset;
            if (type == typeof(Object) || type == typeof(TextAsset))
                asset = new TextAsset(File.ReadAllText(file)) { name = name };
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                type = ScriptType(file, type);
                if (type.IsAbstract) return null;
                var so = Create<ScriptableObject>(type, null);
                so.name = name;
                loadedAssets[key] = so;
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                WireAsset(so);
                AwakeAsset(so);
                asset = so;
            }
            else if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract || type.IsInterface) return null;
                if (file.EndsWith(".json"))
                {
                    var prefab = LoadPrefab(File.ReadAllText(file), name);
                    return loadedAssets[key] = type == typeof(GameObject) ? prefab : (Object)prefab.GetComponent(type);
                }
                var go = new GameObject(name);
                SetScene(go, null);
                asset = type == typeof(GameObject) ? go : (Object)go.AddComponent(type);
                WireAsset(go);
            }
            else
            {
                if (type.IsAbstract) return null;
                asset = Create<Object>(type, null);
                asset.name = name;
            }
            return loadedAssets[key] = asset;
        }

        // As a Unity asset names its script, a JSON asset may name its concrete type ("m_Script": "Full.Type.Name"): a
        // timeline's tracks and clips are referenced by their abstract types (TrackAsset, PlayableAsset).
        static Type ScriptType(string file, Type type)
        {
            var name = (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["m_Script"];
            if (name == null) return type;
            var script = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            return script != null && type.IsAssignableFrom(script) ? script : type;
        }

        internal static void UnloadAsset(Object asset)
        {
            foreach (var key in loadedAssets.Where(kv => kv.Value == asset).Select(kv => kv.Key).ToList()) loadedAssets.Remove(key);
        }
    }
}
