// pma: the engine's string-to-object map; keys ignore case and keep their insertion order.
using System;
using System.Collections.Generic;

namespace rro230o {
	partial class pma {
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> order = new List<string>();

		public void aw(string key, object value) {
			if (!values.ContainsKey(key)) order.Add(key);
			values[key] = value;
		}

		public object A(string key) {
			object value;
			return values.TryGetValue(key, out value) ? value : null;
		}

		public bool ContainsKey(string key) { return values.ContainsKey(key); }

		public int R() { return values.Count; }

		/// <summary>
		/// An enumerator over the keys: FP moves to the next key, FD returns it.
		/// </summary>
		public pmaKeys H() { return new pmaKeys(order.ToArray()); }
	}

	class pmaKeys {
		private readonly string[] keys;
		private int index = -1;
		internal pmaKeys(string[] keys) { this.keys = keys; }
		public bool FP() { return ++index < keys.Length; }
		public object FD() { return keys[index]; }
	}
}
