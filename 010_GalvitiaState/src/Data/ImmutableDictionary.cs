/*
 * Wraps a Dictionary so that no shown member changes it after construction: Set, Remove, Clear and
 * Initialize each build a fresh Dictionary and return a new wrapper, leaving the receiver as it
 * was. Reads, counts and enumeration go straight to the wrapped container. Every container comes
 * from the public constructor or from ToDictionary, so all of them use the default key comparer.
 * Equals compares contents rather than identity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Galvitia.State.Data
{
    public class ImmutableDictionary<Key, Value> : IEnumerable<KeyValuePair<Key, Value>>
    {
        private Dictionary<Key, Value> Container { get; }

        public ImmutableDictionary()
        {
            Container = new Dictionary<Key, Value>();
        }

        /// <summary>
        /// Takes the given dictionary as it is, without copying it; each caller passes a copy it
        /// has just built, so no other code holds a reference to the container.
        /// </summary>
        private ImmutableDictionary(Dictionary<Key, Value> underlyingContainer)
        {
            Container = underlyingContainer;
        }

        /// <summary>
        /// Returns default(Value) for a missing key instead of throwing, so a missing entry reads
        /// as 0 for int values and as null for reference values; a stored default looks the same as
        /// an absent key here.
        /// </summary>
        public Value this[Key key]
        {
            get
            {
                if (!Container.ContainsKey(key))
                    return default(Value);

                return Container[key];
            }
        }

        public System.Collections.Generic.ICollection<Key> Keys
        {
            get
            {
                return Container.Keys;
            }
        }

        public System.Collections.Generic.ICollection<Value> Values
        {
            get
            {
                return Container.Values;
            }
        }

        public int Count
        {
            get
            {
                return Container.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public bool Contains(KeyValuePair<Key, Value> item)
        {
            return Container.Contains(item);
        }

        public bool ContainsKey(Key key)
        {
            return Container.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<Key, Value>> GetEnumerator()
        {
            return Container.GetEnumerator();
        }


        public bool TryGetValue(Key key, out Value value)
        {
            return Container.TryGetValue(key, out value);
        }

        public Value TryGetValueOrDefault(Key key)
        {
            if (Container.TryGetValue(key, out Value value))
                return value;
            else
                return default(Value);
        }

        /// <summary>
        /// Copies every entry, which costs time in proportion to Count on each call, then adds or
        /// overwrites the key, so setting an existing key replaces its value in the copy only.
        /// </summary>
        public ImmutableDictionary<Key, Value> Set(Key key, Value value)
        {
            var underlyingDictionary = Container.
                  ToDictionary(entry => entry.Key, entry => entry.Value);

            underlyingDictionary[key] = value;

            return new ImmutableDictionary<Key, Value>(underlyingDictionary);
        }

        /// <summary>
        /// Builds the result from the argument alone and ignores this instance's entries; the
        /// argument is copied, so later changes to it don't reach the result.
        /// </summary>
        public ImmutableDictionary<Key, Value> Initialize(Dictionary<Key, Value> initiaValue)
        {
            var underlyingDictionary = initiaValue.
                   ToDictionary(entry => entry.Key, entry => entry.Value);

            return new ImmutableDictionary<Key, Value>(underlyingDictionary);
        }

        public ImmutableDictionary<Key, Value> Clear()
        {
            var underlyingDictionary = new Dictionary<Key, Value>();

            return new ImmutableDictionary<Key, Value>(underlyingDictionary);
        }
        /// <summary>
        /// Removing an absent key still returns a new copy equal to the receiver.
        /// </summary>
        public ImmutableDictionary<Key, Value> Remove(Key key)
        {
            var underlyingDictionary = Container.
                  ToDictionary(entry => entry.Key, entry => entry.Value);

            underlyingDictionary.Remove(key);

            return new ImmutableDictionary<Key, Value>(underlyingDictionary);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Container.GetEnumerator();
        }

        /// <summary>
        /// Equal counts and an empty Except in both directions mean identical key sets, so the
        /// indexer below always finds the key; values are then compared with the default comparer.
        /// </summary>
        public override bool Equals(object obj)
        {
            var pairsDictionary = obj as ImmutableDictionary<Key, Value>;

            if (pairsDictionary == null)
                return false;

            if (Count != pairsDictionary.Count)
                return false;

            if (this.Keys.Except(pairsDictionary.Keys).Any())
                return false;

            if (pairsDictionary.Keys.Except(this.Keys).Any())
                return false;

            foreach (var pair in this)
                if (!EqualityComparer<Value>.Default.Equals(pair.Value, pairsDictionary[pair.Key]))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
