using System.Collections;
using System.Collections.Generic;

namespace Peltetix.SRRW {
    /// <summary>
    /// Stores elements with a floating-point priority.
    /// Lower priority elements are dequeued first.
    /// </summary>
    /// <typeparam name="T">Stored element type</typeparam>
    public class PriorityQueue<T> : IEnumerable<T> {
        private struct PrioritizedElement {
            public T element;
            public float priority;

            public PrioritizedElement(T element, float priority) {
                this.element = element;
                this.priority = priority;
            }
        }

        /// <summary>
        /// Kept sorted by ascending priority at all times, so index 0 is always the next element to
        /// dequeue.
        /// </summary>
        private List<PrioritizedElement> list = new List<PrioritizedElement>();

        /// <summary>
        /// Returns the element at the specified index.
        /// </summary>
        public T this[int index] {
            get {
                // Only an empty queue returns default(T); an out-of-range index on a non-empty
                // queue still throws.
                if (list.Count > 0) {
                    return list[index].element;
                } else {
                    return default(T);
                }
            }
        }

        /// <summary>
        /// Returns the number of elements in the queue.
        /// </summary>
        public int Count {
            get {
                return list.Count;
            }
        }

        /// <summary>
        /// Adds an element and its corresponding priority to the queue.
        /// </summary>
        /// <param name="element">Element to be added</param>
        /// <param name="priority">Element's priority</param>
        public void Enqueue(T element, float priority) {
            int len = list.Count;
            int i;
            // Linear scan, so each insert is O(n). The strict greater-than puts a new element
            // after all existing ones of equal priority, so equal priorities dequeue in insertion
            // order. E.g. priorities [1, 2, 2, 5] and enqueuing 2 inserts at index 3.
            for (i = 0; i < len; i++) {
                if (list[i].priority > priority) {
                    break;
                }
            }

            list.Insert(i, new PrioritizedElement(element, priority));
        }

        /// <summary>
        /// Removes and returns the next element with the lowest priority.
        /// </summary>
        /// <returns>Element with lowest priority</returns>
        public T Dequeue() {
            // An empty queue returns default(T) instead of throwing, so for value types a real 0
            // looks the same as empty; check Count first.
            if (list.Count > 0) {
                T item = list[0].element;
                // Removing the head shifts every remaining element, which is O(n).
                list.RemoveAt(0);
                return item;
            } else {
                return default(T);
            }
        }

        /// <summary>
        /// Clears the queue of all elements.
        /// </summary>
        public void Clear() {
            list.Clear();
        }

        /// <summary>
        /// Removes the element at the specified index from the queue.
        /// </summary>
        /// <param name="index">Queue index</param>
        public void RemoveAt(int index) {
            list.RemoveAt(index);
        }

        /// <summary>
        /// Loads data into the priority queue
        /// </summary>
        /// <param name="data">Data list</param>
        /// <param name="deserializer">Transforms a line of data into an element of type T</param>
        /// <param name="prioritizer">Transforms an element of type T into a priority value</param>
        public void Load(List<string> data, System.Func<string, T> deserializer, System.Func<T, float> prioritizer) {
            // Existing contents are discarded, and each priority is recomputed from the
            // deserialized element.
            this.list.Clear();

            int len = data.Count;
            for (int i = 0; i < len; i++) {
                T item = deserializer(data[i]);
                this.Enqueue(item, prioritizer(item));
            }
        }

        /// <summary>
        /// Saves data out of the priority queue
        /// </summary>
        /// <param name="serializer">Transforms an element of type T into a line of data</param>
        /// <returns>Data list</returns>
        public List<string> Save(System.Func<T, string> serializer) {
            List<string> result = new List<string>();

            // Lines come out in priority order, not load order, and priorities are not written, so
            // Load relies on the prioritizer to rebuild them.
            int len = this.list.Count;
            for (int i = 0; i < len; i++) {
                result.Add(serializer(this.list[i].element));
            }

            return result;
        }

        public IEnumerator<T> GetEnumerator() {
            foreach (var element in this.list) {
                yield return element.element;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
