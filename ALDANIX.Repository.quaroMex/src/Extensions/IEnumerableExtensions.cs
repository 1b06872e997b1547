/*
 * Lazily yields the first element for each distinct key, keeping source order.
 */
using System;
using System.Collections.Generic;

namespace ALDANIX.Repository.quaroMex.Extensions
{
    public static class IEnumerableExtensions
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>
            (this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                // HashSet.Add returns false for a repeated key, so only each key's first element
                // passes.
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
