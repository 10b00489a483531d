// Stand-in for PKCS#11 token access (a vendor's PKCS#11 module and the token device behind it): no module can be
// loaded here, so it answers as a machine with no token present.
using System.Collections.Generic;

namespace App.Cryptography {
	/// <summary>A slot of a PKCS#11 module.</summary>
	sealed class Pkcs11SlotInfo {
		public int SlotId;
		public string SlotDescription = "", Manufacturer = "", TokenLabel = "", TokenModel = "", TokenSerial = "";
		public int TokenFlags;
	}

	/// <summary>A session with a PKCS#11 token: with no module and no token, there are no slots and nothing to open.</summary>
	sealed class Pkcs11Session {
		string dllPath = "";
		public Pkcs11Session(object owner, object syncRoot) {
		}
		public string GetDllPath() {
			return dllPath;
		}
		public void SetDllPath(string path) {
			dllPath = path ?? "";
		}
		/// <summary>The slot that changed, -1 for none.</summary>
		public int CheckSlotEvent() {
			return -1;
		}
		public void RefreshSlots() {
		}
		public List<Pkcs11SlotInfo> GetSlots() {
			return new List<Pkcs11SlotInfo>();
		}
		/// <exception cref="ErrorCodeException">always: no token is present.</exception>
		public void Open(string location, string pin) {
			throw new ErrorCodeException(271, "Cannot open PKCS#11 store: no token is present.");
		}
		public ObjectList GetCertificates() {
			return new ObjectList();
		}
		public void Close() {
		}
	}
}
