// AttributeItem: an item of named attributes (an op's input, a request, an output row); a name ending in '#' appends an indexed value.
using System;
using System.Collections.Generic;

namespace rro230o {
	class AttributeItem {
		private readonly Dictionary<string, List<string>> values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> names = new List<string>();

		private static string Key(string name) { return name.EndsWith("#") ? name.Substring(0, name.Length - 1) : name; }

		/// <summary>The first value of the attribute, or null.</summary>
		public string Get(string name) {
			List<string> list;
			return values.TryGetValue(Key(name), out list) && list.Count > 0 ? list[0] : null;
		}

		public void Set(string name, string value) {
			string key = Key(name);
			List<string> list;
			if (!values.TryGetValue(key, out list)) { values[key] = list = new List<string>(); names.Add(key); }
			if (!name.EndsWith("#")) list.Clear();
			list.Add(value);
		}

		/// <summary>Sets the value at an index of an indexed attribute, filling the gap with empty values.</summary>
		internal void Set(string name, string value, int index) {
			string key = Key(name);
			List<string> list;
			if (!values.TryGetValue(key, out list)) { values[key] = list = new List<string>(); names.Add(key); }
			while (list.Count <= index) list.Add("");
			list[index] = value;
		}

		/// <summary>Removes the attributes a pattern matches: "*" all, "name*" by prefix, otherwise by name.</summary>
		public void Remove(string pattern) {
			foreach (string name in names.ToArray()) {
				bool match = pattern.EndsWith("*") ? name.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase)
					: string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
				if (match) { values.Remove(name); names.Remove(name); }
			}
		}

		internal int Count(string name) {
			List<string> list;
			return values.TryGetValue(Key(name), out list) ? list.Count : 0;
		}

		internal string Get(string name, int index) {
			List<string> list;
			return values.TryGetValue(Key(name), out list) && index < list.Count ? list[index] : null;
		}

		internal IList<string> Names { get { return names; } }

		internal AttributeItem Copy() {
			AttributeItem copy = new AttributeItem();
			foreach (string name in names) { copy.names.Add(name); copy.values[name] = new List<string>(values[name]); }
			return copy;
		}
	}
}
