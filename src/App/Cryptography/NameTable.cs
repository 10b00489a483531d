// Interns names read from the input buffer, so a repeated tag or attribute name is one string.
namespace App.Cryptography {
	sealed class NameTable {
		readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>> names = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>>();
		/// <summary>The name held in buffer[start..end), without building a new string when it was seen before.</summary>
		internal string Intern(System.Text.StringBuilder buffer, int start, int end) {
			int hash = end - start;
			for (int i = start; i < end; ++i)
				hash = hash * 31 + buffer[i];
			System.Collections.Generic.List<string> bucket;
			if (!names.TryGetValue(hash, out bucket))
				names[hash] = bucket = new System.Collections.Generic.List<string>();
			foreach (string name in bucket) {
				if (name.Length != end - start)
					continue;
				int i = 0;
				while (i < name.Length && name[i] == buffer[start + i])
					++i;
				if (i == name.Length)
					return name;
			}
			string added = buffer.ToString(start, end - start);
			bucket.Add(added);
			return added;
		}
	}
}
