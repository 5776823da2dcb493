using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Actor
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The sequence with the item in place of the first entry the predicate matches, or with the item appended
        /// when none matches.
        /// </summary>
        public static IEnumerable<T> Add<T>(this IEnumerable<T> source, T item, Func<T, bool> predicate)
        {
            var list = source.ToList();
            var index = list.FindIndex(c => predicate(c));
            if (index >= 0)
            {
                list[index] = item;
            }
            else
            {
                list.Add(item);
            }
            return list;
        }
    }
}
