// Stand-in for CryptoApi, the Windows crypt32/SChannel interop: that API is not available here, so it answers as a platform without it.
using System;

namespace App.Cryptography {
	static partial class CryptoApi {
		/// <summary>SChannel's server-edition probe; no Windows server here.</summary>
		public static bool IsServerEdition() {
			return false;
		}
		/// <summary>Major, minor and build of the running OS.</summary>
		public static int[] GetOsVersion() {
			Version version = Environment.OSVersion.Version;
			return new[] { version.Major, version.Minor, version.Build };
		}
		/// <summary>SChannel cipher ids (ALG_ID) are not available here: no name is known.</summary>
		public static bool TryGetCipherId(string name, ref uint cipherId) {
			return false;
		}
	}
}
