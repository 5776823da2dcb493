using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CoreLibraries.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Sets the value of the key, adding the key when it is missing.
        /// </summary>
        public static void AddOrUpdate<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }

        /// <summary>
        /// Adds the value for a missing key; otherwise stores what updateValueFactory makes of the
        /// key and the current value. Returns the stored value.
        /// </summary>
        public static TValue AddOrUpdate<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory)
        {
            var value = dictionary.TryGetValue(key, out TValue current) ? updateValueFactory(key, current) : addValue;
            dictionary[key] = value;
            return value;
        }

        public static void AddOrUpdate<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }

        /// <summary>
        /// Returns the value of the key, first adding what valueFactory makes for a missing key.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            if (!dictionary.TryGetValue(key, out TValue value))
            {
                value = valueFactory(key);
                dictionary.Add(key, value);
            }
            return value;
        }

        /// <summary>
        /// Removes the key and gives its value; false when the key is missing.
        /// </summary>
        public static bool TryRemove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        {
            if (!dictionary.TryGetValue(key, out value))
            {
                return false;
            }
            dictionary.Remove(key);
            return true;
        }
    }
}
