// The engine's collections: HashMap (a dictionary), IterableList and IndexedList (lists) and ListIterator (the enumerator IterableList hands out).
using System;
using System.Collections;
using System.Collections.Generic;

namespace rro230o {
	/// <summary>
	/// Put replaces any value already stored under the key; Get returns default(V), null for
	/// reference types, for a missing key instead of throwing.
	/// </summary>
	class HashMap<K, V> {
		private readonly Dictionary<K, V> values = new Dictionary<K, V>();
		public void Put(K key, V value) { values[key] = value; }
		public V Get(K key) { V value; values.TryGetValue(key, out value); return value; }
		public bool ContainsKey(K key) { return values.ContainsKey(key); }
	}

	class IterableList<T> {
		private readonly List<T> items = new List<T>();
		public void Add(T item) { items.Add(item); }
		/// <summary>
		/// Each call starts a fresh enumerator; adding to the list while one is in use makes that
		/// enumerator's next MoveNext throw InvalidOperationException.
		/// </summary>
		public ListIterator<T> GetIterator() { return new ListIterator<T>(items.GetEnumerator()); }
	}

	class ListIterator<T> : IDisposable {
		/// <summary>
		/// Not readonly because List&lt;T&gt;.Enumerator is a struct: MoveNext must advance this
		/// stored copy, not a temporary one.
		/// </summary>
		private List<T>.Enumerator items;
		internal ListIterator(List<T>.Enumerator items) { this.items = items; }
		public bool MoveNext() { return items.MoveNext(); }
		public T Current { get { return items.Current; } }
		public void Dispose() { items.Dispose(); }
	}

	class IndexedList<T> : IEnumerable<T> {
		private readonly List<T> items = new List<T>();
		public void Add(T item) { items.Add(item); }
		public int Size() { return items.Count; }
		public T Get(int index) { return items[index]; }
		/// <summary>
		/// Appends the other list's items in their order and leaves the other list unchanged.
		/// </summary>
		public void AddAll(IndexedList<T> other) { items.AddRange(other.items); }
		public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
	}
}
