/*
 * Stand-in for the game's wrapped .NET types (Il2CppSystem): Type, Nullable, Action and the generic
 * collections, each over its .NET counterpart.
 */
using System;
using System.Collections.Concurrent;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>A wrapped type object: one per managed type, so equal for the same type.</summary>
    public sealed class Type : Il2CppObjectBase
    {
        private static readonly ConcurrentDictionary<System.Type, Type> Known = new();

        private Type(System.Type managed)
        {
            Managed = managed;
        }

        /// <summary>The managed type this stands for.</summary>
        public System.Type Managed { get; }

        internal static Type For(System.Type managed) => Known.GetOrAdd(managed, t => new Type(t));
    }

    /// <summary>A wrapped nullable value; only its class is used, for the size of its values.</summary>
    public sealed class Nullable<T> : Il2CppObjectBase where T : struct
    {
    }

    /// <summary>A wrapped one-argument callback.</summary>
    public sealed class Action<T> : Il2CppObjectBase
    {
        private readonly System.Action<T> _action;

        /// <summary>Wraps a managed callback.</summary>
        public Action(Delegate action)
        {
            _action = (System.Action<T>)action;
        }

        /// <summary>Calls the callback.</summary>
        public void Invoke(T arg) => _action(arg);

        /// <summary>A managed callback converts implicitly.</summary>
        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new Action<T>(action);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>A wrapped list over a .NET list.</summary>
    public class List<T> : Il2CppObjectBase
    {
        /// <summary>The items.</summary>
        public readonly System.Collections.Generic.List<T> Items = new();

        /// <summary>How many items the list holds.</summary>
        public int Count => Items.Count;

        /// <summary>The item at the index.</summary>
        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        /// <summary>Adds an item.</summary>
        public void Add(T item) => Items.Add(item);
    }

    /// <summary>A wrapped key and value.</summary>
    public struct KeyValuePair<TKey, TValue>
    {
        /// <summary>Pairs them.</summary>
        public KeyValuePair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>The key.</summary>
        public TKey Key { get; }

        /// <summary>The value.</summary>
        public TValue Value { get; }
    }

    /// <summary>A wrapped dictionary over a .NET dictionary.</summary>
    public class Dictionary<TKey, TValue> : Il2CppObjectBase
    {
        /// <summary>The entries.</summary>
        public readonly System.Collections.Generic.Dictionary<TKey, TValue> Entries = new();

        /// <summary>The value under the key.</summary>
        public TValue this[TKey key]
        {
            get => Entries[key];
            set => Entries[key] = value;
        }

        /// <summary>True when the key is present.</summary>
        public bool ContainsKey(TKey key) => Entries.ContainsKey(key);

        /// <summary>The value under the key, if present.</summary>
        public bool TryGetValue(TKey key, out TValue value) => Entries.TryGetValue(key, out value);

        /// <summary>Walks the entries.</summary>
        public Enumerator GetEnumerator() => new(Entries.GetEnumerator());

        /// <summary>Walks a dictionary's entries.</summary>
        public struct Enumerator
        {
            private System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator _inner;

            internal Enumerator(System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator inner)
            {
                _inner = inner;
            }

            /// <summary>The entry at the current position.</summary>
            public KeyValuePair<TKey, TValue> Current => new(_inner.Current.Key, _inner.Current.Value);

            /// <summary>Moves to the next entry.</summary>
            public bool MoveNext() => _inner.MoveNext();
        }
    }
}
