using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW
{
    /// <summary>
    /// Helpers shared by the game: pooled yield instructions and number strings (no garbage each frame),
    /// object creation under a parent, safe destruction, and a little 2D geometry.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Keys are exact float values, so 0.5f and 0.50001f get separate entries. No pool here
        /// ever removes an entry.
        /// </summary>
        private static readonly Dictionary<float, WaitForSeconds> waitForSecondsPool = new Dictionary<float, WaitForSeconds>();
        private static readonly Dictionary<int, string> intStringPool = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> timeIntStringPool = new Dictionary<int, string>();

        #region Pools
        public static WaitForSeconds GetPooledWaitForSeconds(float seconds)
        {
            WaitForSeconds wait;
            if (!waitForSecondsPool.TryGetValue(seconds, out wait))
            {
                wait = new WaitForSeconds(seconds);
                waitForSecondsPool[seconds] = wait;
            }
            return wait;
        }

        /// <summary>
        /// Every distinct value adds an entry that stays for the whole run. This suits bounded
        /// values such as counters and scores.
        /// </summary>
        public static string GetPooledStringFromInt(int value)
        {
            string text;
            if (!intStringPool.TryGetValue(value, out text))
            {
                text = value.ToString();
                intStringPool[value] = text;
            }
            return text;
        }

        /// <summary>
        /// A clock number: at least two digits ("03").
        /// </summary>
        public static string GetPooledStringFromTimeInt(int value)
        {
            string text;
            if (!timeIntStringPool.TryGetValue(value, out text))
            {
                // Examples: 3 gives "03", 12 gives "12", 125 gives "125", and -3 gives "-03".
                text = value.ToString("00");
                timeIntStringPool[value] = text;
            }
            return text;
        }
        #endregion

        #region Objects
        /// <summary>
        /// Copy a prefab under a parent and return the copy's component T.
        /// With zeroOrigin the copy sits at the parent's origin with no rotation and unit scale.
        /// </summary>
        public static T AddChild<T>(this GameObject parent, GameObject prefab, string name = null, bool zeroOrigin = true, bool keepPrefabName = false) where T : Component
        {
            return AddChild(parent, prefab, name, zeroOrigin, keepPrefabName).GetComponent<T>();
        }

        /// <summary>
        /// Copy a prefab under a parent. The copy is named name, or keeps the prefab's name with keepPrefabName.
        /// </summary>
        public static GameObject AddChild(this GameObject parent, GameObject prefab, string name = null, bool zeroOrigin = true, bool keepPrefabName = false)
        {
            // With worldPositionStays false, the prefab's local position, rotation and scale are
            // kept relative to the new parent.
            var child = Object.Instantiate(prefab, parent.transform, false);
            // With neither a name nor keepPrefabName, Unity's default instance name is kept.
            if (name != null)
            {
                child.name = name;
            }
            else if (keepPrefabName)
            {
                child.name = prefab.name;
            }
            if (zeroOrigin)
            {
                child.transform.localPosition = Vector3.zero;
                child.transform.localRotation = Quaternion.identity;
                child.transform.localScale = Vector3.one;
            }
            return child;
        }

        public static T AddChild<T>(this GameObject parent, T prefab, string name = null, bool zeroOrigin = true) where T : Component
        {
            // These overloads always pass keepPrefabName as false.
            return AddChild<T>(parent, prefab.gameObject, name, zeroOrigin);
        }

        public static T AddChild<T>(this Transform parent, GameObject prefab, string name = null, bool zeroOrigin = true) where T : Component
        {
            return AddChild<T>(parent.gameObject, prefab, name, zeroOrigin);
        }

        public static T AddChild<T>(this Transform parent, T prefab, string name = null, bool zeroOrigin = true) where T : Component
        {
            return AddChild<T>(parent.gameObject, prefab.gameObject, name, zeroOrigin);
        }

        /// <summary>
        /// A new empty object under a parent.
        /// </summary>
        public static GameObject AddChild(this GameObject parent, string name, bool zeroOrigin = true)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            if (zeroOrigin)
            {
                child.transform.localPosition = Vector3.zero;
                child.transform.localRotation = Quaternion.identity;
                child.transform.localScale = Vector3.one;
            }
            return child;
        }

        public static void DestroyChildren(this GameObject parent)
        {
            DestroyChildren(parent.transform);
        }

        public static void DestroyChildren(this Transform parent)
        {
            // Walks backwards so that, when destruction is immediate outside play mode, removing a
            // child does not shift the indices still to visit.
            for (int i = parent.childCount - 1; i >= 0; --i)
            {
                SafeDestroy(parent.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Destroy an object (at once when the game is not playing); null is ignored.
        /// </summary>
        public static void SafeDestroy(Object obj)
        {
            // Unity's == also treats an already destroyed object as null.
            if (obj == null)
            {
                return;
            }
            // In play mode Destroy takes effect at the end of the frame. Outside play mode
            // DestroyImmediate is needed, because Destroy is not allowed there.
            if (Application.isPlaying)
            {
                Object.Destroy(obj);
            }
            else
            {
                Object.DestroyImmediate(obj);
            }
        }

        /// <summary>
        /// The owner's component T, looked up once and kept in the cache field.
        /// </summary>
        public static T GetCachedComponent<T>(Component owner, ref T cache) where T : Component
        {
            // A destroyed component compares equal to null, so a stale cache is looked up again.
            if (cache == null)
            {
                cache = owner.GetComponent<T>();
            }
            return cache;
        }
        #endregion

        #region Geometry
        public static Vector3 GetClosestPointOnLineSegment(Vector3 start, Vector3 end, Vector3 point)
        {
            var segment = end - start;
            var lengthSquared = segment.sqrMagnitude;
            // A zero-length segment has no direction, so its single point is the answer.
            if (lengthSquared <= 0f)
            {
                return start;
            }
            // Example: start (0,0,0), end (10,0,0), point (4,3,0). The dot product is 40 and
            // lengthSquared is 100, so t = 0.4 and the result is (4,0,0). A point behind start
            // clamps t to 0.
            var t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSquared);
            return start + segment * t;
        }

        /// <summary>
        /// Where the segments p1-p2 and p3-p4 cross (in x/y), if they do.
        /// </summary>
        public static bool LineSegmentsIntersection(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, out Vector2 intersection)
        {
            intersection = new Vector2(0f, 0f);

            // z is ignored. d is the 2D cross product of the two directions. Zero means parallel
            // or collinear, so even overlapping collinear segments return false.
            float d = (p2.x - p1.x) * (p4.y - p3.y) - (p2.y - p1.y) * (p4.x - p3.x);
            if (d == 0f)
            {
                return false;
            }

            // u runs along p1-p2 and v along p3-p4. Both must lie in [0,1], so touching endpoints
            // count. Example: (0,0)-(2,2) against (0,2)-(2,0) gives d = -8, u = v = 0.5, crossing
            // at (1,1).
            float u = ((p3.x - p1.x) * (p4.y - p3.y) - (p3.y - p1.y) * (p4.x - p3.x)) / d;
            float v = ((p3.x - p1.x) * (p2.y - p1.y) - (p3.y - p1.y) * (p2.x - p1.x)) / d;
            if (u < 0f || u > 1f || v < 0f || v > 1f)
            {
                return false;
            }

            intersection = new Vector2(p1.x + u * (p2.x - p1.x), p1.y + u * (p2.y - p1.y));
            return true;
        }
        #endregion
    }
}
