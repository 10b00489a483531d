// What OAuthFlow's JWT signing calls on the certificate stores: a store given as text, the certificate's DER, and its RSA key as CryptoHelpers signs with.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace App.Cryptography {
	sealed partial class Certificate {
		/// <summary>As the byte[] form, with the store (a file name, or the data of a PFX or P7B blob one byte per character, or PEM text) given as text.</summary>
		public Certificate(int storeType, string store, string password, string subject) : this(storeType, storeType == 3 || storeType == 12 ? PacketUtil.ToBytes(store) : PacketUtil.ToUtf8Bytes(store ?? ""), password, subject) {
		}
	}

	static partial class CertificateChecker {
		/// <summary>The certificate's RSA private key, as CryptoHelpers.SignData takes it.</summary>
		internal static object GetRsaSigningKey(Certificate certificate) {
			RsaPrivateCrtKeyParameters key = certificate.PrivateKey == null ? null : certificate.PrivateKey.Key as RsaPrivateCrtKeyParameters;
			if (key == null)
				throw new ErrorCodeException(292, "The certificate has no RSA private key.");
			return DotNetUtilities.ToRSAParameters(key);
		}
	}
}
