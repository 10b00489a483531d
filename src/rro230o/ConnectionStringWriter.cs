// ConnectionStringWriter: writes key=value pairs into a connection string, quoting values that need it.
using System.Text;

namespace rro230o {
	/// <summary>
	/// Each '=' in a key is doubled, so key a=b is written as a==b=.
	/// </summary>
	class ConnectionStringWriter {
		private readonly StringBuilder text = new StringBuilder();

		public void Add(string key, string value) {
			if (text.Length > 0) text.Append(';');
			text.Append(key.Replace("=", "==")).Append('=');
			// A null value leaves the pair as a bare key= with nothing after it.
			if (value == null) return;
			// Quotes an empty value, a value holding ';' or a quote character, or a value with
			// leading or trailing whitespace.
			bool quote = value.Length == 0 || value.IndexOfAny(new[] { ';', '"', '\'' }) >= 0 || value.Trim().Length != value.Length;
			if (!quote) text.Append(value);
			else if (value.IndexOf('"') < 0) text.Append('"').Append(value).Append('"');
			else if (value.IndexOf('\'') < 0) text.Append('\'').Append(value).Append('\'');
			else text.Append('"').Append(value.Replace("\"", "\"\"")).Append('"');
		}

		public string GetConnectionString() { return text.ToString(); }
	}
}
