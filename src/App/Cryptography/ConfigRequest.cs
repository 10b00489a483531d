// One configuration request, "Name" to read an option or "Name=Value" to set it.
namespace App.Cryptography {
	sealed partial class ConfigRequest {
		internal readonly string Name;
		readonly string value, argument = "";
		public ConfigRequest(string setting) {
			// Only the first '=' splits, so "Key=a=b" gives Name "Key" and value "a=b", and the
			// value is never trimmed.
			int equals = setting.IndexOf('=');
			Name = (equals < 0 ? setting : setting.Substring(0, equals)).Trim();
			// A null value marks a read; "Name=" gives an empty, non-null value and so still
			// counts as a set.
			value = equals < 0 ? null : setting.Substring(equals + 1);
			int bracket = Name.IndexOf('[');
			// The name needs text before '[', so "[2]" stays whole; " Alpn[2] =x" gives Name
			// "Alpn", argument "2", value "x".
			if (bracket > 0 && Name.EndsWith("]")) {
				argument = Name.Substring(bracket + 1, Name.Length - bracket - 2).Trim();
				Name = Name.Substring(0, bracket).Trim();
			}
		}
		internal bool NameEquals(string name) {
			return string.Equals(Name, name, System.StringComparison.OrdinalIgnoreCase);
		}
		internal bool IsGetRequest() {
			return value == null;
		}
		internal string GetValueText() {
			return value ?? "";
		}
		internal bool ParseBool() {
			string text = GetValueText().Trim();
			// Only "1" or "true" in any case is true; empty or any other text is false.
			return text == "1" || text.Equals("true", System.StringComparison.OrdinalIgnoreCase);
		}
		internal int ParseInt() {
			// Empty or non-numeric text throws a FormatException.
			return int.Parse(GetValueText().Trim(), System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
