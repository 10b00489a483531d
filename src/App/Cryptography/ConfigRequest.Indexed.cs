// The names CertificateManager reads a ConfigRequest by; an indexed setting is "Name[index]" or "Name[index]=Value".
namespace App.Cryptography {
	sealed partial class ConfigRequest {
		/// <summary>The index in "Name[index]", 0 without one.</summary>
		internal int Index() {
			return argument.Length == 0 ? 0 : int.Parse(argument, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
