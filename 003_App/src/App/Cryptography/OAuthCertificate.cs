// The certificate OAuthFlow signs its JWT with: loaded from a PFX file (store type 2) or PFX blob (3) by subject, and its RSA key.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace App.Cryptography {
	sealed partial class Certificate {
		/// <summary>The first certificate of the store whose subject contains subject ("*" = any), preferring one with a private key; error 291 when none matches.</summary>
		public Certificate(int storeType, string store, string password, string subject) {
			X509Certificate2Collection all=new X509Certificate2Collection();
			if(storeType==2)
				all.Import(store, password, X509KeyStorageFlags.Exportable);
			else if(storeType==3)
				all.Import(PacketUtil.ToBytes(store), password, X509KeyStorageFlags.Exportable);
			else
				throw new QuicException(290, "Unsupported certificate store type: "+storeType+".");
			foreach(X509Certificate2 candidate in all)
				if((subject=="*"||candidate.Subject.IndexOf(subject??"", StringComparison.OrdinalIgnoreCase)>=0)&&(X509==null||!X509.HasPrivateKey&&candidate.HasPrivateKey))
					X509=candidate;
			if(X509==null)
				throw new QuicException(291, "No certificate matches the subject: "+subject+".");
			encoded=X509.RawData;
		}
		internal byte[] lI() {
			return GetEncoded();
		}
	}

	static partial class CertificateChecker {
		/// <summary>The certificate's RSA private key, as CryptoHelpers.SignData takes it.</summary>
		internal static object V(Certificate certificate) {
			if(!certificate.HasPrivateKey())
				throw new QuicException(292, "The certificate has no private key.");
			return ((RSA)certificate.X509.PrivateKey).ExportParameters(true);
		}
	}
}
