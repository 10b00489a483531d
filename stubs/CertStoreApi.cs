// Stand-in for the crypt32 certificate-store and chain parts of CryptoApi (CertEnumSystemStore, CertOpenStore,
// CertGetCertificateChain): those Windows APIs are not available here; the code reaches them only on Windows.
using System;

namespace App.Cryptography {
	static partial class CryptoApi {
		/// <summary>CertEnumSystemStore's callback: store name, flags, store info, reserved, argument.</summary>
		public delegate bool StoreEnumCallback(IntPtr storeName, uint flags, IntPtr storeInfo, IntPtr reserved, IntPtr argument);

		/// <summary>CERT_TRUST_STATUS of a chain.</summary>
		public struct TrustStatus {
			public int ErrorStatus, InfoStatus;
		}

		const string NoStoreApi = "The Windows certificate store API (crypt32) is not available on this platform.";

		/// <summary>Enumerates no store and fails, as a platform without crypt32.</summary>
		public static bool EnumSystemStore(int flags, IntPtr location, IntPtr argument, StoreEnumCallback callback) {
			return false;
		}
		public static string GetLastErrorMessage() {
			return NoStoreApi;
		}
		/// <summary>The certificates of a system store (CertOpenStore, CertEnumCertificatesInStore).</summary>
		public static byte[][] ReadSystemStore(int location, string name) {
			throw new PlatformNotSupportedException(NoStoreApi);
		}
		public static IntPtr GetCertificateChain(IntPtr certificateContext) {
			throw new PlatformNotSupportedException(NoStoreApi);
		}
		public static TrustStatus GetTrustStatus(IntPtr chainContext) {
			throw new PlatformNotSupportedException(NoStoreApi);
		}
		/// <summary>Frees a chain context; there are none here.</summary>
		public static void FreeCertificateChain(IntPtr chainContext) {
		}
	}
}
