// Stand-in for Unity's physics (colliders, Rigidbody, ConstantForce, Physics/Physics2D queries, RaycastHit,
// LayerMask): queries test the scene's enabled colliders by their world bounds (a box's, a sphere's or capsule's
// radius, a mesh's vertices); each frame's physics step moves rigidbodies by their forces and velocity and sends
// OnTriggerEnter/OnTriggerExit to both objects of a pair of overlapping colliders of which one is a trigger.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // the bounds of points given in the collider's local space
        internal Bounds Enclose(IEnumerable<Vector3> localPoints)
        {
            var world = localPoints.Select(transform.TransformPoint).ToList();
            if (world.Count == 0) return new Bounds(transform.position, Vector3.zero);
            var b = new Bounds(world[0], Vector3.zero);
            foreach (var p in world) b.Encapsulate(p);
            return b;
        }

        internal Bounds Sphere(Vector3 center, float radius)
        {
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
        }
    }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override Bounds WorldBounds() => Enclose(
            from x in new[] { -0.5f, 0.5f } from y in new[] { -0.5f, 0.5f } from z in new[] { -0.5f, 0.5f }
            select center + Vector3.Scale(size, new Vector3(x, y, z)));
    }

    // a sphere's and a capsule's part: the bounds of its radius round its center
    public abstract class RoundCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        internal override Bounds WorldBounds() => Sphere(center, radius);
    }

    public sealed class SphereCollider : RoundCollider { }

    /// <summary>
    /// A capsule's bounds here are those of a sphere of its radius, with no height or direction,
    /// whereas Unity's capsule reaches along its height.
    /// </summary>
    public sealed class CapsuleCollider : RoundCollider { }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds WorldBounds() => Enclose(sharedMesh != null ? sharedMesh.vertices : new Vector3[0]);
    }

    public class Collider2D : Behaviour { }

    public sealed class Rigidbody : Component
    {
        [SerializeField] float m_Mass = 1f;
        [SerializeField] float m_Drag;
        Vector3 force;

        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }

        /// <summary>
        /// Impulse and VelocityChange go into the same pending force as Force and Acceleration, and
        /// Step scales all of it by the time step, whereas Unity changes the velocity at once for
        /// those two modes.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
            this.force += mode == ForceMode.Force || mode == ForceMode.Impulse ? force / m_Mass : force;

        // one physics step: forces (per second) and impulses change the velocity, drag slows it, the body's object moves
        internal void Step(float dt)
        {
            if (isKinematic) { force = Vector3.zero; return; }
            // No gravity is added, unlike Unity, where a rigidbody falls unless its useGravity is
            // turned off.
            velocity = (velocity + force * dt) * Mathf.Clamp01(1f - m_Drag * dt);
            force = Vector3.zero;
            transform.position += velocity * dt;
        }
    }

    /// <summary>
    /// Rigidbody.Step does not apply this force or torque, unlike Unity, where a ConstantForce
    /// pushes its body every physics step.
    /// </summary>
    public sealed class ConstantForce : Behaviour
    {
        public Vector3 force { get; set; }
        public Vector3 torque { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);   // all but "Ignore Raycast"
        public static bool queriesHitTriggers { get; set; } = true;

        // the enabled colliders of the scenes' active objects
        static IEnumerable<Collider> Colliders() =>
            StandIn.AllObjects().Where(g => g.sceneName != null && g.activeInHierarchy).SelectMany(g => g.GetComponents<Collider>()).Where(c => c.enabled);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide || queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var dir = direction.normalized;
            float best = maxDistance;
            bool hit = false;
            foreach (var c in Colliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && !triggers) continue;
                if (c.bounds.IntersectRay(new Ray(origin, dir), out float t) && t <= best)
                {
                    best = t;
                    hit = true;
                    hitInfo = new RaycastHit { point = origin + dir * t, distance = t, collider = c };
                }
            }
            return hit;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// This overload takes every layer and includes triggers even when queriesHitTriggers is
        /// false, while Unity leaves triggers out in that case.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Colliders().Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // The frame's physics step (after FixedUpdate): bodies move, then trigger pairs that began or stopped overlapping get
        // their messages. A pair whose collider was disabled or destroyed is dropped without a message.
        internal static void Step(float dt)
        {
            foreach (var body in StandIn.AllObjects().Where(g => g.sceneName != null && g.activeInHierarchy).SelectMany(g => g.GetComponents<Rigidbody>()).ToList())
                body.Step(dt);
            var all = Colliders().ToList();
            var now = new HashSet<(Collider, Collider)>();
            // A pair needs no Rigidbody and no OnTriggerStay is sent, whereas Unity sends trigger
            // messages only when one of the two has a Rigidbody and sends OnTriggerStay on every
            // step they overlap.
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                    if ((all[i].isTrigger || all[j].isTrigger) && all[i].gameObject != all[j].gameObject && all[i].bounds.Intersects(all[j].bounds))
                        now.Add(Pair(all[i], all[j]));
            touching.RemoveWhere(p => !all.Contains(p.Item1) || !all.Contains(p.Item2));
            foreach (var (a, b) in touching.Where(p => !now.Contains(p)).ToList()) Send("OnTriggerExit", a, b);
            foreach (var (a, b) in now.Where(p => !touching.Contains(p)).ToList()) Send("OnTriggerEnter", a, b);
            touching.Clear();
            touching.UnionWith(now);
        }

        internal static void Reset() => touching.Clear();

        static (Collider, Collider) Pair(Collider a, Collider b) => a.GetHashCode() < b.GetHashCode() ? (a, b) : (b, a);

        static void Send(string message, Collider a, Collider b)
        {
            if (a && b && a.gameObject.activeInHierarchy) a.gameObject.SendMessage(message, b, SendMessageOptions.DontRequireReceiver);
            if (a && b && b.gameObject.activeInHierarchy) b.gameObject.SendMessage(message, a, SendMessageOptions.DontRequireReceiver);
        }
    }

    public static class Physics2D
    {
        /// <summary>
        /// Always reports no hits, unlike Unity, which casts against 2D colliders and fills the
        /// results.
        /// </summary>
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance) => 0;
    }

    public struct LayerMask
    {
        // Unity's built-in layers; a project layer gets the next free index the first time its name is asked for.
        static readonly List<string> names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
        };

        /// <summary>
        /// Unity returns -1 for a layer name the project does not define.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (names)
            {
                int i = names.IndexOf(layerName);
                if (i >= 0) return i;
                if (names.Count >= 32) return -1;
                names.Add(layerName);
                return names.Count - 1;
            }
        }

        public static string LayerToName(int layer)
        {
            lock (names) return layer >= 0 && layer < names.Count ? names[layer] : "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
