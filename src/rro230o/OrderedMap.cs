// OrderedMap: the engine's string-to-object map; keys ignore case and keep their insertion order.
using System;
using System.Collections.Generic;

namespace rro230o {
	partial class OrderedMap {
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> order = new List<string>();

		public void Put(string key, object value) {
			if (!values.ContainsKey(key)) order.Add(key);
			values[key] = value;
		}

		public object Get(string key) {
			object value;
			return values.TryGetValue(key, out value) ? value : null;
		}

		public bool ContainsKey(string key) { return values.ContainsKey(key); }

		public int Size() { return values.Count; }

		/// <summary>
		/// An enumerator over the keys: MoveNext moves to the next key, GetKey returns it.
		/// </summary>
		public OrderedMapKeys GetKeys() { return new OrderedMapKeys(order.ToArray()); }
	}

	class OrderedMapKeys {
		private readonly string[] keys;
		private int index = -1;
		internal OrderedMapKeys(string[] keys) { this.keys = keys; }
		public bool MoveNext() { return ++index < keys.Length; }
		public object GetKey() { return keys[index]; }
	}
}
