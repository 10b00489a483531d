// The names CertificateManager reads a ConfigRequest by; an indexed setting is "Name[index]" or "Name[index]=Value".
namespace App.Cryptography {
	sealed partial class ConfigRequest {
		/// <summary>The name (its "[index]" the constructor keeps apart).</summary>
		internal bool Is(string name) {
			return NameEquals(name);
		}
		internal bool IsGet() {
			return IsGetRequest();
		}
		internal int IntValue() {
			return ParseInt();
		}
		internal bool BoolValue() {
			return ParseBool();
		}
		internal string Value() {
			return GetValueText();
		}
		internal string RawValue() {
			return GetValueText();
		}
		/// <summary>The index in "Name[index]", 0 without one.</summary>
		internal int Index() {
			return argument.Length == 0 ? 0 : int.Parse(argument, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
