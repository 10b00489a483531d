/*
 * Holds one certificate read from a store, with its local key id and friendly name, and computes
 * its MD5, SHA-1 and SHA-256 thumbprints on first request.
 */
namespace App.Cryptography
{
	internal sealed class CertificateEntry
	{
		internal string LocalKeyId = "";

		internal string FriendlyName = "";

		internal string Md5Cache = "";

		internal string Sha1Cache = "";

		internal string Sha256Cache = "";

		internal X509Cert Certificate = null;

		internal bool HasPrivateKey = false;

		public string GetMd5Thumbprint()
		{
		 // An empty cache means not yet computed. With no certificate, "" is returned and a later
		 // call tries again.
		 if (Md5Cache.Length == 0 && Certificate != null)
		 {
		  Md5Cache = CertificateChecker.Thumbprint("MD5", Certificate.GetEncoded());
		 }
		 return Md5Cache;
		}

		public string GetSha1Thumbprint()
		{
		 if (Sha1Cache.Length == 0 && Certificate != null)
		 {
		  Sha1Cache = CertificateChecker.Thumbprint("SHA1", Certificate.GetEncoded());
		 }
		 return Sha1Cache;
		}

		public string GetSha256Thumbprint()
		{
		 if (Sha256Cache.Length == 0 && Certificate != null)
		 {
		  Sha256Cache = CertificateChecker.Thumbprint("SHA256", Certificate.GetEncoded());
		 }
		 return Sha256Cache;
		}

		public CertificateEntry()
		{
		}
	}
}
