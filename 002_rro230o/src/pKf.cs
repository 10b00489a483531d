// The engine's collections: pKf (a dictionary), Tbo and pmE (lists) and pmj (the enumerator Tbo hands out).
using System;
using System.Collections;
using System.Collections.Generic;

namespace rro230o {
	class pKf<K, V> {
		private readonly Dictionary<K, V> values = new Dictionary<K, V>();
		public void bS(K key, V value) { values[key] = value; }
		public V q(K key) { V value; values.TryGetValue(key, out value); return value; }
		public bool ContainsKey(K key) { return values.ContainsKey(key); }
	}

	class Tbo<T> {
		private readonly List<T> items = new List<T>();
		public void Add(T item) { items.Add(item); }
		public pmj<T> L() { return new pmj<T>(items.GetEnumerator()); }
	}

	class pmj<T> : IDisposable {
		private List<T>.Enumerator items;
		internal pmj(List<T>.Enumerator items) { this.items = items; }
		public bool MoveNext() { return items.MoveNext(); }
		public T Current { get { return items.Current; } }
		public void Dispose() { items.Dispose(); }
	}

	class pmE<T> : IEnumerable<T> {
		private readonly List<T> items = new List<T>();
		public void Add(T item) { items.Add(item); }
		public int X() { return items.Count; }
		public T v(int index) { return items[index]; }
		public void d(pmE<T> other) { items.AddRange(other.items); }
		public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
	}
}
