// Stand-in for nsoftware.Sys.Internal.Public.CFLib, the native macOS CoreFoundation helper: that library is not available here.
using System;

namespace nsoftware.Sys.Internal.Public {
	static partial class CFLib {
		public static bool IsCFAvailable() {
			return false;
		}
		/// <summary>SecTrustEvaluate of a chain (leaf first).</summary>
		public static int ClientTrustEvaluate(byte[][] chain) {
			throw new PlatformNotSupportedException("CoreFoundation is not available here.");
		}
		public static void GetMacProxy(string url, ref string host, ref int port) {
			throw new PlatformNotSupportedException("CoreFoundation is not available here.");
		}
	}
}
