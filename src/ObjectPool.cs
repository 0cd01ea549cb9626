/*
 * Recycles copies of one serialized template Transform instead of creating and destroying them
 * each time. ObjectPool adds the template itself as the first free element on first use. It hands
 * out free elements from the front of its list, and clones the template under the template's
 * parent once that list is empty. Release takes elements back and re-sorts the free list by
 * sibling index. Handed-out elements are tracked in a separate list and can be registered under a
 * string key for lookup. Visibility goes through IPooledObject.SetVisible, which
 * GenericPooledObject implements by activating or deactivating its GameObject.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Peltetix.SRRW
{
    /// <summary>
    /// Lets the pool show and hide elements without knowing their concrete type; the pool calls
    /// SetVisible(true) when handing an element out and SetVisible(false) when taking it back,
    /// unless the caller passes false for visibility.
    /// </summary>
    public interface IPooledObject
    {
        void SetVisible(bool visible);
    }

    public class GenericPooledObject : MonoBehaviour, IPooledObject
    {
        private Transform cachedTransform;
        private SpriteRenderer cachedSpriteRenderer;

        public Transform CachedTransform
        {
            get
            {
                // The component is looked up on first access and cached, so later reads skip
                // GetComponent.
                if (cachedTransform == null)
                {
                    cachedTransform = GetComponent<Transform>();
                }

                return cachedTransform;
            }
        }

        public SpriteRenderer CachedSpriteRenderer
        {
            get
            {
                if (cachedSpriteRenderer == null)
                {
                    cachedSpriteRenderer = GetComponent<SpriteRenderer>();
                }

                return cachedSpriteRenderer;
            }
        }

        /// <summary>
        /// Implemented explicitly, so it is reachable only through an IPooledObject reference or a
        /// type parameter constrained to it, as in ObjectPool's generic methods.
        /// </summary>
        void IPooledObject.SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }

    [System.Serializable]
    public class ObjectPool
    {
        /// <summary>
        /// The element to copy; clones are created under its parent, so the pool's elements are
        /// that parent's children, which Clear relies on when it rebuilds the free list.
        /// </summary>
        [SerializeField] private Transform template;
        /// <summary>
        /// Set by Initialize and shared by every T, so the template's component check runs only for
        /// the first type used with this pool.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Free elements, re-sorted by sibling index on each Release, so Obtain takes the free
        /// element with the lowest sibling index.
        /// </summary>
        private List<Transform> pool = new List<Transform>();
        /// <summary>
        /// Key to element map filled by Obtain; obtaining again with the same key replaces the
        /// earlier mapping.
        /// </summary>
        private Dictionary<string, Transform> keyedObjects = new Dictionary<string, Transform>();
        /// <summary>
        /// Handed-out elements in the order they were obtained; ObtainedCount and
        /// GetAllObtainedObjects read this list.
        /// </summary>
        private List<IPooledObject> obtainedObjects = new List<IPooledObject>();

        public int ObtainedCount
        {
            get
            {
                return obtainedObjects.Count;
            }
        }

        public T Obtain<T>() where T : Component, IPooledObject
        {
            return Obtain<T>(null, Vector3.zero, Quaternion.identity, true);
        }

        public T Obtain<T>(string key) where T : Component, IPooledObject
        {
            return Obtain<T>(key, Vector3.zero, Quaternion.identity, true);
        }

        public T Obtain<T>(string key, bool setVisibility) where T : Component, IPooledObject
        {
            return Obtain<T>(key, Vector3.zero, Quaternion.identity, setVisibility);
        }

        public T Obtain<T>(string key, Vector3 position, Quaternion rotation) where T : Component, IPooledObject
        {
            return Obtain<T>(key, position, rotation, true);
        }

        public T Obtain<T>(Vector3 position, Quaternion rotation) where T : Component, IPooledObject
        {
            return Obtain<T>(null, position, rotation, true);
        }

        public T Obtain<T>(Vector3 position, Quaternion rotation, bool setVisibility) where T : Component, IPooledObject
        {
            return Obtain<T>(null, position, rotation, setVisibility);
        }

        /// <summary>
        /// Every other Obtain overload forwards here, defaulting to a null key, zero local
        /// position, identity rotation and visibility on. Returns null only when no template is
        /// assigned. Example: with free list [template], the first call returns the template, a
        /// second call finds the list empty and clones it, and releasing both leaves them free
        /// again, sorted by sibling index.
        /// </summary>
        public T Obtain<T>(string key, Vector3 position, Quaternion rotation, bool setVisibility) where T : Component, IPooledObject
        {
            if (!Initialize<T>())
            {
                return default(T);
            }

            Transform element;
            if (pool.Count > 0)
            {
                // Taking from the front keeps hand-out order matching hierarchy order, since
                // Release keeps the list sorted.
                element = pool[0];
                pool.RemoveAt(0);
            }
            else
            {
                // Cloning under the template's parent keeps every element a sibling of the
                // template, which Clear's child scan depends on.
                element = UnityEngine.Object.Instantiate(template, template.parent);
            }

            if (!string.IsNullOrEmpty(key))
            {
                keyedObjects[key] = element;
            }

            // Local values, so position and rotation are relative to the template's parent.
            element.localPosition = position;
            element.localRotation = rotation;

            // Precondition: the element carries a T component, since the result is used directly
            // below.
            T obtainedElement = element.GetComponent<T>();

            if (setVisibility)
            {
                obtainedElement.SetVisible(true);
            }

            obtainedObjects.Add(obtainedElement);

            return obtainedElement;
        }

        public void Release<T>(T element) where T : Component, IPooledObject
        {
            Release(element, null, true);
        }

        public void Release<T>(T element, string key) where T : Component, IPooledObject
        {
            Release(element, key, true);
        }

        public void Release<T>(T element, bool setVisibility) where T : Component, IPooledObject
        {
            Release(element, null, setVisibility);
        }

        /// <summary>
        /// The key mapping is removed only when the key is passed here; releasing without a key
        /// leaves any earlier mapping pointing at the now free element.
        /// </summary>
        public void Release<T>(T element, string key, bool setVisibility) where T : Component, IPooledObject
        {
            if (!Initialize<T>())
            {
                return;
            }

            if (!string.IsNullOrEmpty(key))
            {
                keyedObjects.Remove(key);
            }

            if (setVisibility)
            {
                element.SetVisible(false);
            }

            // Prevents the same element from being listed twice when it is released more than once
            // or is already free, such as the template during Clear.
            if (!pool.Contains(element.transform))
            {
                pool.Add(element.transform);
            }

            obtainedObjects.Remove(element);

            // Re-sorting on each release restores the sibling-index order that Obtain uses to pick
            // the next free element.
            pool.Sort((x, y) =>
                {
                    return x.GetSiblingIndex().CompareTo(y.GetSiblingIndex());
                });
        }

        public void Clear<T>() where T : Component, IPooledObject
        {
            Clear<T>(true);
        }

        /// <summary>
        /// Drops all bookkeeping, then walks the template parent's children from last to first and
        /// releases each one that has a T. Every such child, obtained or not, becomes free, and
        /// each is hidden when setVisibility is true.
        /// </summary>
        public void Clear<T>(bool setVisibility) where T : Component, IPooledObject
        {
            if (!Initialize<T>())
            {
                return;
            }

            pool.Clear();
            keyedObjects.Clear();
            obtainedObjects.Clear();

            Transform parent = template.parent;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                T element = parent.GetChild(i).GetComponent<T>();
                if (element != null)
                {
                    Release(element, setVisibility);
                }
            }
        }

        public List<T> GetAllObtainedObjects<T>() where T : Component, IPooledObject
        {
            var obtained = new List<T>();
            if (!Initialize<T>())
            {
                return obtained;
            }

            // Uses an as-cast, so an obtained element that is not a T appears as a null entry.
            foreach (var element in obtainedObjects)
            {
                obtained.Add(element as T);
            }
            return obtained;
        }

        /// <summary>
        /// An iterator, so Initialize runs only when enumeration starts; free elements without a T
        /// are skipped.
        /// </summary>
        public IEnumerable<T> GetAllPooledObjects<T>() where T : Component, IPooledObject
        {
            if (!Initialize<T>())
            {
                yield break;
            }

            foreach (var element in pool)
            {
                T getElement = element.GetComponent<T>();

                if (getElement != null)
                {
                    yield return getElement;
                }
            }
        }

        public bool Contains(string key)
        {
            return keyedObjects.ContainsKey(key);
        }

        /// <summary>
        /// Dictionary indexing throws KeyNotFoundException when the key was never registered or was
        /// released with its key; Contains can be checked first.
        /// </summary>
        public T Get<T>(string key) where T : Component, IPooledObject
        {
            return keyedObjects[key].GetComponent<T>();
        }

        /// <summary>
        /// Runs on first use by any generic method. Fails only when no template is assigned. Logs
        /// an error but still succeeds when the template lacks a T. Seeds the free list with the
        /// template itself, so it is the first element handed out.
        /// </summary>
        private bool Initialize<T>() where T : Component, IPooledObject
        {
            if (initialized)
            {
                return true;
            }

            if (template == null)
            {
                return false;
            }

            if (template.GetComponent<T>() == null)
            {
                Debug.LogErrorFormat("The template does not have a component of type: {0}", typeof(T));
            }

            pool.Add(template);
            initialized = true;

            return true;
        }
    }
}
