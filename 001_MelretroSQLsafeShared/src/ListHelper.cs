using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// List operations over any sequence, with the framework's Predicate and Converter delegates.
    /// </summary>
    public static class ListHelper
    {
        /// <summary>
        /// The first item that matches, or the default value when none does.
        /// </summary>
        public static T Find<T>(IEnumerable<T> items, Predicate<T> match)
        {
            foreach (T item in items)
            {
                if (match(item))
                    return item;
            }
            return default(T);
        }

        /// <summary>
        /// True when any item matches.
        /// </summary>
        public static bool Exists<T>(IEnumerable<T> items, Predicate<T> match)
        {
            foreach (T item in items)
            {
                if (match(item))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The items that match, in a new list.
        /// </summary>
        public static List<T> Filter<T>(IEnumerable<T> items, Predicate<T> match)
        {
            return new List<T>(Filter2(items, match));
        }

        /// <summary>
        /// The items that match, read as the result is enumerated.
        /// </summary>
        public static IEnumerable<T> Filter2<T>(IEnumerable<T> items, Predicate<T> match)
        {
            foreach (T item in items)
            {
                if (match(item))
                    yield return item;
            }
        }

        /// <summary>
        /// Each item converted, read as the result is enumerated.
        /// </summary>
        public static IEnumerable<TOutput> Map2<TInput, TOutput>(IEnumerable<TInput> items, Converter<TInput, TOutput> converter)
        {
            foreach (TInput item in items)
                yield return converter(item);
        }

        /// <summary>
        /// The items of both sequences, each once.
        /// </summary>
        public static List<T> Union<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            List<T> result = new List<T>();
            foreach (IEnumerable<T> items in new[] { first, second })
            {
                foreach (T item in items)
                {
                    if (!result.Contains(item))
                        result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// The items from <paramref name="index"/> to the end, in a new list.
        /// </summary>
        public static List<T> SubList<T>(IList<T> items, int index)
        {
            List<T> result = new List<T>();
            for (int i = index; i < items.Count; i++)
                result.Add(items[i]);
            return result;
        }

        /// <summary>
        /// Runs the action on each item.
        /// </summary>
        public static void ForEach<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
                action(item);
        }

        /// <summary>
        /// Adds the items to the collection.
        /// </summary>
        public static void AddRange<T>(ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
                collection.Add(item);
        }
    }
}
