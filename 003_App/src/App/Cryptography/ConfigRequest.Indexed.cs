// The names CertificateManager reads a ConfigRequest by; an indexed setting is "Name[index]" or "Name[index]=Value".
namespace App.Cryptography {
	sealed partial class ConfigRequest {
		/// <summary>The name without its "[index]".</summary>
		string BaseName() {
			int bracket=Name.IndexOf('[');
			return bracket<0?Name:Name.Substring(0, bracket).Trim();
		}
		internal bool Is(string name) {
			return string.Equals(BaseName(), name, System.StringComparison.OrdinalIgnoreCase);
		}
		internal bool IsGet() {
			return g();
		}
		internal int IntValue() {
			return P();
		}
		internal bool BoolValue() {
			return q();
		}
		internal string Value() {
			return L();
		}
		internal string RawValue() {
			return L();
		}
		/// <summary>The index in "Name[index]", 0 without one.</summary>
		internal int Index() {
			int bracket=Name.IndexOf('['), close=Name.IndexOf(']');
			return bracket<0||close<bracket?0:int.Parse(Name.Substring(bracket+1, close-bracket-1).Trim(), System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
