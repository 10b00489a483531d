// Stand-in for the Windows SSPI (secur32) and CNG (bcrypt/ncrypt) parts of CryptoApi: those APIs are not available here, and the code reaches them only on Windows.
using System;
using System.Security.Cryptography;

namespace App.Cryptography {
	static partial class CryptoApi {
		static PlatformNotSupportedException Unavailable(string api) {
			return new PlatformNotSupportedException(api + " is not available on this platform.");
		}
		/// <summary>Frees the SSPI credentials and context: here there are only the references to drop.</summary>
		public static void c(ref object credentials, ref object context) {
			credentials = null;
			context = null;
		}
		/// <summary>One SSPI leg (AcquireCredentialsHandle, Initialize/AcceptSecurityContext).</summary>
		public static byte[] u(string protocol, string host, string user, string domain, string password, byte[] token, bool server, ref object credentials, ref object context, object channelBinding, bool extendedProtection, int flags, CharBuffer log) {
			throw Unavailable("SSPI");
		}
		/// <summary>The user name of an SSPI context.</summary>
		public static string D(object context, object credentials) {
			throw Unavailable("SSPI");
		}
		/// <summary>SSPI DecryptMessage.</summary>
		public static byte[] M(object context, byte[] message, int padding, ref bool encrypted) {
			throw Unavailable("SSPI");
		}
		internal static PlatformNotSupportedException CngUnavailable() {
			return Unavailable("CNG");
		}
	}

	/// <summary>ECDSA/ECDH through Windows CNG.</summary>
	sealed class EcdsaCngAlgorithm : AsymmetricAlgorithm {
		public EcdsaCngAlgorithm() {
			throw CryptoApi.CngUnavailable();
		}
		internal object ExportKey(bool includePrivate) { throw CryptoApi.CngUnavailable(); }
		internal void ImportKey(EccKey key) { throw CryptoApi.CngUnavailable(); }
		internal void SetOption(int option) { throw CryptoApi.CngUnavailable(); }
		internal void SetKeySize(int keySize) { throw CryptoApi.CngUnavailable(); }
		internal byte[] SignHash(byte[] hash) { throw CryptoApi.CngUnavailable(); }
		internal bool VerifyHash(byte[] hash, byte[] signature) { throw CryptoApi.CngUnavailable(); }
		internal byte[] DeriveSecret(EccKey peer, int kdf, byte[] a, byte[] b, byte[] c) { throw CryptoApi.CngUnavailable(); }
	}

	/// <summary>DSA through Windows CNG.</summary>
	sealed class DsaWrapperAlgorithm : AsymmetricAlgorithm {
		public DsaWrapperAlgorithm() {
			throw CryptoApi.CngUnavailable();
		}
		internal object ExportKey(bool includePrivate) { throw CryptoApi.CngUnavailable(); }
		internal void ImportKey(DSAParameters parameters) { throw CryptoApi.CngUnavailable(); }
		internal void SetOption(int option) { throw CryptoApi.CngUnavailable(); }
		internal byte[] SignHash(byte[] hash, string hashName) { throw CryptoApi.CngUnavailable(); }
		internal bool VerifyHash(byte[] hash, string hashName, byte[] signature) { throw CryptoApi.CngUnavailable(); }
	}
}
