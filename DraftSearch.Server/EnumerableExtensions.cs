/*
 * Splits a sequence lazily into consecutive chunks of a given size. Full chunks are yielded as new
 * arrays, and a final partial chunk is cut to its real length.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraftSearch.Server
{
    internal static class EnumerableExtensions
    {
        public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(this IEnumerable<TSource> source, int size)
        {
            TSource[] bucket = null;
            var count = 0;
            foreach (var item in source)
            {
                // A fresh array is made for each chunk because the previous one has already been
                // handed to the caller.
                bucket = bucket ?? new TSource[size];
                bucket[count++] = item;
                if (count != size)
                    continue;
                yield return bucket;
                bucket = null;
                count = 0;
            }
            // For five items and size 2 this yields [1,2], [3,4] and then [5]; an empty source
            // yields nothing.
            if (bucket != null && count > 0)
                yield return bucket.Take(count);
        }
    }
}
