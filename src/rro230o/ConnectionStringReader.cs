// ConnectionStringReader: reads the key=value pairs of a connection string one at a time.
using System.Text;

namespace rro230o {
	class ConnectionStringReader {
		private readonly string text;
		private int position;

		public ConnectionStringReader(string connectionString) { text = connectionString ?? ""; }

		/// <summary>
		/// The next pair, or null at the end. "==" in a key stands for '='; a value may be quoted
		/// with ' or ", a doubled quote standing for itself.
		/// </summary>
		public ConnectionStringPair ReadPair() {
			while (position < text.Length && (text[position] == ';' || char.IsWhiteSpace(text[position]))) position++;
			if (position >= text.Length) return null;
			StringBuilder key = new StringBuilder();
			while (position < text.Length && text[position] != ';') {
				if (text[position] == '=') {
					if (position + 1 < text.Length && text[position + 1] == '=') { key.Append('='); position += 2; continue; }
					break;
				}
				key.Append(text[position++]);
			}
			if (position >= text.Length || text[position] == ';') return new ConnectionStringPair(key.ToString().Trim(), null);
			position++;
			while (position < text.Length && text[position] != ';' && char.IsWhiteSpace(text[position])) position++;
			StringBuilder value = new StringBuilder();
			if (position < text.Length && (text[position] == '"' || text[position] == '\'')) {
				char quote = text[position++];
				while (position < text.Length) {
					if (text[position] == quote) {
						if (position + 1 < text.Length && text[position + 1] == quote) { value.Append(quote); position += 2; continue; }
						position++;
						break;
					}
					value.Append(text[position++]);
				}
				while (position < text.Length && text[position] != ';') position++;
				return new ConnectionStringPair(key.ToString().Trim(), value.ToString());
			}
			while (position < text.Length && text[position] != ';') value.Append(text[position++]);
			// An empty unquoted value is no value, as the base builder reads it; '' is an empty one.
			string unquoted = value.ToString().Trim();
			return new ConnectionStringPair(key.ToString().Trim(), unquoted.Length == 0 ? null : unquoted);
		}
	}

	/// <summary>One key=value pair: Key is the key, Value the value.</summary>
	class ConnectionStringPair {
		public readonly string Key, Value;
		public ConnectionStringPair(string key, string value) { Key = key; Value = value; }
	}
}
