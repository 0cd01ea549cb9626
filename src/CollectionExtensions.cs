/*
 * Extension helpers for lists and collections: random picking, removal and shuffling, joining
 * items into one string, and linear Contains/IndexOf searches that use each item's Equals. Every
 * random helper draws its index from the engine's Random.Range with bounds 0 and Count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW
{
    public static class CollectionExtensions
    {
        public static T RandomElement<T>(this IList<T> collection)
            => collection[Peltetix.SRRW.Engine.Random.Range(0, collection.Count)];

        /// <summary>
        /// Walks the enumerator, counting the drawn index down to zero; if the walk ends first, as
        /// it does for an empty collection, it returns default.
        /// </summary>
        public static T RandomElement<T>(this ICollection<T> collection)
        {
            int index = Peltetix.SRRW.Engine.Random.Range(0, collection.Count);
            foreach (var item in collection)
            {
                if (index == 0)
                {
                    return item;
                }
                index--;
            }
            return default;
        }

        public static T RemoveRandomElement<T>(this IList<T> collection)
        {
            // Removes in place, so the list shrinks by one and later items shift down.
            int index = Peltetix.SRRW.Engine.Random.Range(0, collection.Count);
            var element = collection[index];
            collection.RemoveAt(index);
            return element;
        }

        public static T RandomElement<T>(this GameElementCollection<T> collection)
            where T : GameElement
            => collection[Peltetix.SRRW.Engine.Random.Range(0, collection.Count)];

        public static void Randomize<T>(this IList<T> collection)
        {
            // Swaps each position in order with a position drawn from the whole list, so an
            // element may be moved more than once.
            for (int i = 0, n = collection.Count; i < n; i++)
            {
                int index = Peltetix.SRRW.Engine.Random.Range(0, n);
                var hold = collection[index];
                collection[index] = collection[i];
                collection[i] = hold;
            }
        }

        public static string ToPrettyString<T>(this IList<T> list, Func<T, string> predicate, string separator = "\n")
        {
            var builder = new StringBuilder();

            // The separator goes only between items: [1,2,3] with "," gives "1,2,3", and an empty
            // list gives an empty string.
            if (list.Count > 0)
            {
                builder.Append(predicate(list[0]));
                for (int i = 1, n = list.Count; i < n; i++)
                {
                    builder.Append(separator);
                    builder.Append(predicate(list[i]));
                }
            }

            return builder.ToString();
        }

        public static string ToPrettyString<T>(this IEnumerable<T> collection, Func<T, string> predicate, string separator = "\n")
        {
            var builder = new StringBuilder();

            using (var e = collection.GetEnumerator())
            {
                // The first item is written without a separator, and the using block disposes the
                // enumerator.
                if (e.MoveNext())
                {
                    builder.Append(predicate(e.Current));
                    while (e.MoveNext())
                    {
                        builder.Append(separator);
                        builder.Append(predicate(e.Current));
                    }
                }
            }

            return builder.ToString();
        }

        public static bool Contains<T>(this IEnumerable<T> collection, T element)
        {
            foreach (var item in collection)
            {
                // Compares with the stored item's own Equals and stops at the first match.
                if (item.Equals(element))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Contains<T>(this IReadOnlyList<T> collection, T element)
            where T : class
            => IndexOf(collection, element) >= 0;

        /// <summary>
        /// Returns the first matching index or -1; the class constraint limits it to reference
        /// types.
        /// </summary>
        public static int IndexOf<T>(this IReadOnlyList<T> collection, T element)
            where T : class
        {
            for (int i = 0, n = collection.Count; i < n; i++)
            {
                if (collection[i].Equals(element))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
