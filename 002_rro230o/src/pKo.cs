// pKo: a dictionary with a chosen key comparer (the function registry).
using System.Collections.Generic;

namespace rro230o {
	class pKo<K, V> {
		private readonly Dictionary<K, V> values;

		public pKo(IEqualityComparer<K> comparer) { values = new Dictionary<K, V>(comparer); }

		public void by(K key, V value) { values[key] = value; }

		public bool TryGetValue(K key, out V value) { return values.TryGetValue(key, out value); }

		public bool ContainsKey(K key) { return values.ContainsKey(key); }
	}
}
