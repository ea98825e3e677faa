using System;
using System.Collections.Generic;

namespace pelveVel.Utils
{
    /// <summary>Compares items by a key taken from each of them.</summary>
    public static class ProjectionEqualityComparer
    {
        public static IEqualityComparer<TSource> Create<TSource, TKey>(Func<TSource, TKey> keySelector)
        {
            return new Comparer<TSource, TKey>(keySelector);
        }

        private class Comparer<TSource, TKey> : IEqualityComparer<TSource>
        {
            private readonly Func<TSource, TKey> mKeySelector;

            public Comparer(Func<TSource, TKey> keySelector) => mKeySelector = keySelector;

            public bool Equals(TSource x, TSource y) => EqualityComparer<TKey>.Default.Equals(mKeySelector(x), mKeySelector(y));

            public int GetHashCode(TSource obj) => EqualityComparer<TKey>.Default.GetHashCode(mKeySelector(obj));
        }
    }

    public static class EnumerableExtension
    {
        /// <summary>
        /// Drops each item equal to the one just before it, so runs of equal items become one;
        /// equal items that are not next to each other all stay.
        /// </summary>
        public static IEnumerable<T> DistinctContinue<T>(this IEnumerable<T> source, IEqualityComparer<T> comparer)
        {
            bool first = true;
            T prev = default;
            foreach (var item in source)
            {
                if (first || !comparer.Equals(prev, item))
                    yield return item;
                first = false;
                prev = item;
            }
        }
    }
}
