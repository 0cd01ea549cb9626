// The engine's object model: registry of GameObjects, the life-cycle messages (called by name), AddComponent, Destroy, Find, Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class StandIn
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        static readonly List<ScriptableObject> assets = new List<ScriptableObject>();
        static int suspended;   // > 0 while a scene or a copy is being built: no Awake/OnEnable yet

        internal static void Register(GameObject go) { objects.Add(go); roots.Add(go); }
        internal static IEnumerable<GameObject> AllObjects() => objects.Where(g => !g.destroyed).ToArray();
        internal static List<Transform> RootList(GameObject go) => roots.Select(g => g.transform).ToList();

        internal static void RootsChanged(GameObject go)
        {
            roots.Remove(go);
            if (go.transform.parent == null) roots.Add(go);
        }

        internal static void SetScene(GameObject go, string scene)
        {
            go.sceneName = scene;
            foreach (Transform child in go.transform) SetScene(child.gameObject, scene);
        }

        internal static void KeepOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) SetScene(go.transform.root.gameObject, DontDestroyScene);
        }

        // --- messages by name
        static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo FindMethod(Type type, string name, bool anyArity)
        {
            var key = (type, anyArity ? name + "/*" : name);
            if (messageCache.TryGetValue(key, out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && (x.GetParameters().Length == 0 || anyArity && x.GetParameters().Length == 1));
            return messageCache[key] = m;
        }

        static bool Call(Object target, string name)
        {
            var m = FindMethod(target.GetType(), name, false);
            if (m == null) return false;
            try
            {
                var result = m.Invoke(target, null);
                // Any message called here that returns an IEnumerator on a MonoBehaviour is
                // started as a coroutine, Awake and Update included. Unity allows Start and some
                // other messages to be coroutines, but not Awake or Update.
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        internal static bool Send(MonoBehaviour mb, string name, object value)
        {
            var m = FindMethod(mb.GetType(), name, true);
            if (m == null) return false;
            try { m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { value }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        // --- life cycle
        static bool Live(MonoBehaviour mb) => !mb.destroyed && !mb.gameObject.destroyed;

        static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();

        static void Awaken(MonoBehaviour mb)
        {
            mb.awoken = true;
            toStart.Add(mb);
            Call(mb, "Awake");
            if (Live(mb) && mb.enabled && mb.gameObject.activeInHierarchy && !mb.onEnableCalled) Enable(mb);
        }

        static void Enable(MonoBehaviour mb) { mb.onEnableCalled = true; Call(mb, "OnEnable"); }
        static void Disable(MonoBehaviour mb) { if (!mb.onEnableCalled) return; mb.onEnableCalled = false; Call(mb, "OnDisable"); }

        internal static void AwakeAsset(ScriptableObject so)
        {
            assets.Add(so);
            Call(so, "Awake");
            Call(so, "OnEnable");
        }

        // Awake (first time) and OnEnable for every behaviour now active under go.
        static void Activate(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants(false).ToList())
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                {
                    if (!g.activeInHierarchy) break;
                    if (!Live(mb)) continue;
                    if (!mb.awoken) Awaken(mb);
                    else if (mb.enabled && !mb.onEnableCalled) Enable(mb);
                }
        }

        static void Deactivate(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants(true).ToList())
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                {
                    StopCoroutines(mb, c => true);
                    if (Live(mb)) Disable(mb);
                }
        }

        internal static void ActiveChanged(GameObject go)
        {
            if (suspended > 0) return;
            if (go.activeInHierarchy) Activate(go); else Deactivate(go);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (suspended > 0 || !mb.awoken || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) { if (!mb.onEnableCalled) Enable(mb); }
            else Disable(mb);
        }

        static void RunStarts()
        {
            for (int round = 0; round < 10; round++)
            {
                toStart.RemoveAll(mb => mb.started || !Live(mb));
                var ready = toStart.Where(mb => mb.isActiveAndEnabled).ToList();
                if (ready.Count == 0) return;
                foreach (var mb in ready)
                    if (!mb.started && Live(mb) && mb.isActiveAndEnabled) { mb.started = true; Call(mb, "Start"); }
            }
        }

        static void RunMessage(string name)
        {
            foreach (var mb in behaviours.ToArray())
                if (mb.started && FindMethod(mb.GetType(), name, false) != null && Live(mb) && mb.isActiveAndEnabled) Call(mb, name);
        }

        // --- components
        static T Create<T>(Type type, Action<T> beforeConstructor) where T : class
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var obj = (T)RuntimeHelpers.GetUninitializedObject(type);
            beforeConstructor?.Invoke(obj);
            ctor?.Invoke(obj, null);
            return obj;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return go.transform;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in req.types)
                    if (t != null && go.GetComponent(t) == null) AddComponent(go, t);
            var c = Create<Component>(type, x => x.Attach(go));
            go.components.Add(c);
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                if (suspended == 0 && go.activeInHierarchy) Awaken(mb);
            }
            return c;
        }

        // --- destroy
        internal static void DestroyLater(Object obj, float t) => pendingDestroys.Add((obj, Time.time + t));

        static void RunDestroys()
        {
            var due = pendingDestroys.Where(p => p.time <= Time.time).ToList();
            pendingDestroys.RemoveAll(p => p.time <= Time.time);
            foreach (var (obj, _) in due) if (obj) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    var all = go.SelfAndDescendants(true).ToList();
                    if (go.activeInHierarchy) Deactivate(go);
                    foreach (var g in all)
                        foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                        {
                            StopCoroutines(mb, c => true);
                            if (mb.awoken && !mb.destroyed) { mb.awoken = false; Call(mb, "OnDestroy"); }
                        }
                    go.transform.parent?.children.Remove(go.transform);
                    roots.Remove(go);
                    foreach (var g in all)
                    {
                        g.destroyed = true;
                        objects.Remove(g);
                        foreach (var c in g.components) { c.destroyed = true; if (c is MonoBehaviour mb) behaviours.Remove(mb); }
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case MonoBehaviour mb:
                    StopCoroutines(mb, c => true);
                    Disable(mb);
                    if (mb.awoken) Call(mb, "OnDestroy");
                    mb.gameObject.components.Remove(mb);
                    behaviours.Remove(mb);
                    mb.destroyed = true;
                    break;
                case Component c:
                    c.gameObject.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    if (obj is ScriptableObject so) { Call(so, "OnDisable"); Call(so, "OnDestroy"); assets.Remove(so); }
                    obj.destroyed = true;
                    foreach (var key in loadedAssets.Where(kv => kv.Value == obj).Select(kv => kv.Key).ToList()) loadedAssets.Remove(key);
                    break;
            }
        }

        // --- find
        internal static GameObject Find(string name)
        {
            if (!name.Contains('/')) return objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
            var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (var root in roots.Where(r => r.name == parts[0] && r.activeInHierarchy))
            {
                var t = parts.Length == 1 ? root.transform : root.transform.Find(parts[1]);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            var live = objects.Where(g => !g.destroyed && g.sceneName != null && (includeInactive || g.activeInHierarchy)).ToList();
            if (type == typeof(GameObject)) return live;
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return assets.Where(a => !a.destroyed && type.IsInstanceOfType(a)).ToList();
            return live.SelectMany(g => g.GetComponents(type)).ToList();
        }

        // --- instantiate
        internal static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 position, Quaternion rotation)? placement)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = Create<Object>(original.GetType(), null);
                map[original] = copy;
                SerializedFields.CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) AwakeAsset(so);
                return copy;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            GameObject root;
            suspended++;
            try
            {
                root = CopyTree(source, map);
                foreach (var pair in map.ToList())
                    if (pair.Key is Component src && !(src is Transform)) SerializedFields.CopyFields(src, pair.Value, map);
                root.name = source.name + "(Clone)";
                if (parent != null) root.transform.SetParent(parent, worldSpace);
                if (placement != null) { root.transform.position = placement.Value.position; root.transform.rotation = placement.Value.rotation; }
            }
            finally { suspended--; }
            if (suspended == 0 && root.activeInHierarchy) Activate(root);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer, suppliesComponents = src.suppliesComponents };
            go.SetActiveRaw(src.activeSelf);
            map[src] = go;
            var st = (RectTransform)src.transform;
            var dt = (RectTransform)go.transform;
            map[st] = dt;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            dt.anchorMin = st.anchorMin; dt.anchorMax = st.anchorMax; dt.pivot = st.pivot; dt.sizeDelta = st.sizeDelta;
            foreach (var c in src.components.Skip(1).Where(c => !c.destroyed))
            {
                var copy = Create<Component>(c.GetType(), x => x.Attach(go));
                if (copy is Behaviour b) b.SetEnabledRaw(((Behaviour)c).enabled);
                go.components.Add(copy);
                if (copy is MonoBehaviour mb) behaviours.Add(mb);
                map[c] = copy;
            }
            foreach (Transform child in src.transform)
                CopyTree(child.gameObject, map).transform.SetParent(dt, false);
            return go;
        }
    }
}
