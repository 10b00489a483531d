namespace App.Cryptography
{
	/// <summary>
	/// One certificate from a store together with its PKCS#12 bag attributes and lazily computed
	/// thumbprints.
	/// </summary>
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
		 string result;
		 // An empty string means not yet computed; with no certificate the cache stays empty.
		 if (Md5Cache.Length == 0 && Certificate != null)
		 {
		  Md5Cache = CertificateChecker.Thumbprint("MD5", Certificate.GetEncoded());
		 }
		 result = Md5Cache;
		 return result;
		}

		public string GetSha1Thumbprint()
		{
		 string result;
		 if (Sha1Cache.Length == 0 && Certificate != null)
		 {
		  Sha1Cache = CertificateChecker.Thumbprint("SHA1", Certificate.GetEncoded());
		 }
		 result = Sha1Cache;
		 return result;
		}

		public string GetSha256Thumbprint()
		{
		 string result;
		 if (Sha256Cache.Length == 0 && Certificate != null)
		 {
		  Sha256Cache = CertificateChecker.Thumbprint("SHA256", Certificate.GetEncoded());
		 }
		 result = Sha256Cache;
		 return result;
		}

		public CertificateEntry()
		{
		}
	}
}
