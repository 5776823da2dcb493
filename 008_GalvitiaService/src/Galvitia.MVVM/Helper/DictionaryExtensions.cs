using System.Collections.Generic;
using Galvitia.State.Data;

namespace Galvitia.MVVM.Helper
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// An immutable copy of the dictionary; later changes to the dictionary do not reach it.
        /// </summary>
        public static ImmutableDictionary<TKey, TValue> ToImmutable<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
        {
            return new ImmutableDictionary<TKey, TValue>().Initialize(dictionary);
        }
    }
}
