using System.Collections.Generic;
using System.Linq;

namespace EvtaBex.Framework.DataStructures
{
    /// <summary>
    /// Extension methods for sequences.
    /// </summary>
    public static class EnumerableExtension
    {
        /// <summary>
        /// Determines whether the sequence is null or holds no items.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
