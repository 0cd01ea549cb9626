// The scene wiring: fills the serialized references that Unity would read from scene and prefab files (see DESIGN.md).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class StandIn
    {
        const int WireDepth = 6;

        // Called by the host's scene builder with the scene's root objects, before any Awake. The scene's controllers are the
        // roots' game components and the game MonoBehaviours their fields ask for: one a scene, the one set in the field or
        // else the one the host placed anywhere in the scene (none there: the scene has none, the fields stay null), and every
        // field asking for that type gets it. Every other null Component/GameObject field gets a new child object (a
        // "template" one inactive, a "prefab" one a scene-less asset), itself wired, down to a depth bound; data assets come
        // from the resources folder; an engine or package asset (material, sprite, clip, font...) not there is a blank one;
        // lists stay empty.
        public static void Wire(IEnumerable<GameObject> roots)
        {
            var rootList = roots.Where(r => r).ToList();
            var placed = rootList.SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(true)).ToList();
            var controllers = new Dictionary<Type, Component>();
            foreach (var c in rootList.SelectMany(r => r.components))
            {
                if (IsController(c.GetType())) controllers[c.GetType()] = c;
                foreach (var f in SerializedFields.Fields(c.GetType()))
                    if (IsController(f.FieldType) && (!controllers.TryGetValue(f.FieldType, out var known) || !known))
                        controllers[f.FieldType] = f.GetValue(c) as Component is Component set && set ? set : placed.FirstOrDefault(f.FieldType.IsInstanceOfType);
            }
            var wired = new HashSet<object>(ReferenceEqualityComparer.Instance);
            suspended++;
            try
            {
                foreach (var root in rootList.Concat(controllers.Values.Where(v => v).Select(v => v.gameObject)).ToList())
                    foreach (var go in root.SelfAndDescendants(true).ToList())
                        foreach (var c in go.components.ToList()) WireFields(c, c, 0, controllers, wired);
            }
            finally { suspended--; }
            if (suspended == 0) foreach (var root in rootList) if (root.activeInHierarchy) Activate(root);
        }

        // A data asset's references to prefabs are made the same way, as scene-less objects; a prefab has no controllers.
        static void WireAsset(Object asset)
        {
            var wired = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var none = new Dictionary<Type, Component>();
            suspended++;
            try
            {
                if (asset is GameObject prefab) foreach (var c in prefab.components.ToList()) WireFields(c, c, 0, none, wired);
                else WireFields(asset, null, 0, none, wired);
            }
            finally { suspended--; }
        }

        static bool IsController(Type t) => typeof(MonoBehaviour).IsAssignableFrom(t) && t.Assembly != typeof(Object).Assembly;

        // The serialized references of target (a component, an asset, or a serializable object inside one; anchor is the
        // component it belongs to, null in an asset).
        static void WireFields(object target, Component anchor, int depth, Dictionary<Type, Component> controllers, HashSet<object> wired)
        {
            if (!wired.Add(target)) return;
            if (target == anchor && anchor.GetType().Assembly != typeof(Object).Assembly) SerializedFields.FillDefaults(target, 0);
            foreach (var f in SerializedFields.Fields(target.GetType()))
            {
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                var type = f.FieldType;
                var current = f.GetValue(target);
                if (!typeof(Object).IsAssignableFrom(type))
                {
                    if (current != null && !type.IsValueType && type != typeof(string) && SerializedFields.ElementType(type) == null && depth < WireDepth)
                        WireFields(current, anchor, depth + 1, controllers, wired);
                    continue;
                }
                if (current is Object set && set) continue;
                Object value = null;
                if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(TextAsset))
                    value = LoadAsset(type.Name, type) ?? LoadAsset(f.Name, type)
                        ?? (type.Assembly == typeof(Object).Assembly && type != typeof(TextAsset) && !type.IsAbstract ? Create<Object>(type, null) : null);   // a font asset...: a blank one
                else if (controllers.TryGetValue(type, out var controller))
                    value = controller;
                else if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
                    value = (anchor != null && !IsCopySource(f.Name) ? Existing(anchor, type) ?? OwnPhysics(anchor, type) : null) ?? (depth < WireDepth ? NewPart(anchor, f.Name, type, depth, controllers, wired) : null);
                else if (type.Assembly == typeof(Object).Assembly && !type.IsAbstract && type != typeof(Object))   // a material, sprite, clip...: a blank one
                    value = Create<Object>(type, null);
                if (value && value.name == "") value.name = f.Name;
                if (value) f.SetValue(target, value);
            }
        }

        // A component this one most likely points at: an engine component of that type on its own object (or a game one
        // that its type requires), or a game behaviour of exactly that type on an ancestor (a view pointing back at its owner;
        // beyond a supplied part's root, only one that holds that root: a pool's owner, its template).
        static Component Existing(Component c, Type type)
        {
            if (type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type)) return null;
            bool required = c.GetType().GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>().Any(r => r.types.Contains(type));
            var own = !IsController(type) || required ? c.gameObject.components.FirstOrDefault(x => x != c && type.IsInstanceOfType(x)) : null;
            if (own || !IsController(type)) return own;
            bool beyond = false;
            for (var t = c.transform; t.parent != null; t = t.parent)
            {
                beyond |= t == suppliedRoot;
                var found = t.parent.gameObject.components.FirstOrDefault(x => x.GetType() == type);
                if (found && (!beyond || Holds(found, suppliedRoot, 0))) return found;
            }
            return null;
        }

        // Whether a serialized field of owner (or of a serializable object in one: a pool) references that object or a part on it.
        static bool Holds(object owner, Transform root, int depth) => SerializedFields.Fields(owner.GetType()).Any(f => f.GetValue(owner) is object v
            && (v is Object o ? o == root || o == root.gameObject || o is Component k && k && k.transform == root
                : depth == 0 && !(v is string) && !v.GetType().IsValueType && SerializedFields.ElementType(v.GetType()) == null && Holds(v, root, 1)));

        // A behaviour's collider or rigidbody is on its own object: a body moves the object it is on, and a collider's
        // trigger messages reach the scripts of its own object.
        static Component OwnPhysics(Component c, Type type) =>
            (typeof(Collider).IsAssignableFrom(type) || type == typeof(Rigidbody)) && c is MonoBehaviour ? c.gameObject.AddComponent(type) : null;

        /// <summary>Set by the host: lays out a supplied part as its scene's prefab holds it (as the scene builder does a scene).</summary>
        public static Action<Component> SuppliedLayout;

        [ThreadStatic] static Transform suppliedRoot;   // the supplied part being wired (Existing: what it may point back at)

        internal static Component Supply(GameObject go, Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)) return null;
            Component c;
            var outer = suppliedRoot;
            suspended++;
            try
            {
                suppliedRoot = go.transform;
                c = AddComponent(go, type);
                WireFields(c, c, 1, new Dictionary<Type, Component>(), new HashSet<object>(ReferenceEqualityComparer.Instance));
                SuppliedLayout?.Invoke(c);
            }
            finally { suppliedRoot = outer; suspended--; }
            if (c is MonoBehaviour mb && suspended == 0 && go.activeInHierarchy) Awaken(mb);   // on an object in play it is awake, as the prefab's own would be
            return c;
        }

        static bool IsCopySource(string fieldName)
            => fieldName.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0 || fieldName.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;

        static Object NewPart(Component owner, string fieldName, Type type, int depth, Dictionary<Type, Component> controllers, HashSet<object> wired)
        {
            if (type.IsAbstract || type.IsInterface || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)) return null;
            var go = new GameObject(fieldName);
            bool blank = (type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type)) && IsCopySource(fieldName);
            if (owner == null || fieldName.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0) SetScene(go, null);
            else
            {
                // a blank template sits in a container of its own, where its copies go (a pool clears its container's children)
                go.transform.SetParent(blank ? new GameObject(fieldName + " container").transform : owner.transform, false);
                if (blank) go.transform.parent.SetParent(owner.transform, false);
                if (IsCopySource(fieldName)) go.SetActiveRaw(false);
            }
            Object part = type == typeof(GameObject) ? go : typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponent(type);
            if (typeof(UI.IMaterialModifier).IsAssignableFrom(type) && go.GetComponent<UI.Graphic>() == null) go.AddComponent<UI.Image>();   // a material modifier works on its object's graphic
            go.suppliesComponents = !(part is Component c0 && !(c0 is Transform)) && IsCopySource(fieldName);
            foreach (var c in go.components.ToList()) WireFields(c, c, depth + 1, controllers, wired);
            return part;
        }
    }
}
