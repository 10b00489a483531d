// ComparerMap: a dictionary with a chosen key comparer (the function registry).
using System.Collections.Generic;

namespace rro230o {
	class ComparerMap<K, V> {
		private readonly Dictionary<K, V> values;

		public ComparerMap(IEqualityComparer<K> comparer) { values = new Dictionary<K, V>(comparer); }

		public void Put(K key, V value) { values[key] = value; }

		public bool TryGetValue(K key, out V value) { return values.TryGetValue(key, out value); }

		public bool ContainsKey(K key) { return values.ContainsKey(key); }
	}
}
