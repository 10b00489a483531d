// The certificate store base: a store of PEM or DER certificates (and PEM private keys) from a file or a buffer, the
// X.509 field readers its subclasses use, and the store interfaces and records CertificateManager works with.
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace App.Cryptography {
	/// <summary>A store CertificateManager opens, lists and closes.</summary>
	interface IKeyStore {
		/// <summary>
		/// PkcsStoreBase and both of its subclasses call Close first, so entries from an earlier
		/// Open never mix with new ones. storeType decides whether data holds the store's bytes, a
		/// file name or a system store name.
		/// </summary>
		void Open(int storeType, byte[] data, string password);
		void Close();
		void ExportCertificates(CertificateManager manager);
	}

	/// <summary>CertificateManager's events.</summary>
	interface ICertificateListener {
		void OnCertificate(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey);
		void OnChainCertificate(byte[] encoded, string subject, string issuer, string serialNumber, int errorStatus, int infoStatus);
		void OnKeyInfo(string name, int size, string algorithm, int flags);
		void OnError(int code, string message);
		void OnStoreName(string name);
		void OnLog(int level, string message, string category);
	}

	/// <summary>A certificate picked from a store.</summary>
	sealed class CertificateHandle {
		internal readonly X509Cert Certificate;
		internal CertificateHandle(X509Cert certificate) {
			Certificate = certificate;
		}
	}

	/// <summary>A private key, as BouncyCastle's key parameters.</summary>
	sealed class AsymmetricKeyHandle {
		internal readonly AsymmetricKeyParameter Key;
		internal AsymmetricKeyHandle(AsymmetricKeyParameter key) {
			Key = key;
		}
		/// <summary>The key as a PKCS#8 PrivateKeyInfo.</summary>
		internal byte[] ToPkcs8() {
			// Keys are held as these DER bytes, so every key kind PemReader returns is stored in
			// one form, and PrivateKeyFactory.CreateKey reads that form back in KeyFor and
			// GetPrivateKey.
			return PrivateKeyInfoFactory.CreatePrivateKeyInfo(Key).GetDerEncoded();
		}
	}

	/// <summary>The fields of a selected certificate.</summary>
	sealed class CertificateInfo {
		/// <summary>
		/// The string fields start as "", so a CertificateInfo that Describe did not fill gives
		/// empty strings, not null.
		/// </summary>
		byte[] rawData = ConnectionBase.EmptyBytes;
		internal string EffectiveDate = "", ExpirationDate = "", PublicKey = "", Issuer = "", PublicKeyAlgorithm = "", LocalKeyId = "", SignatureAlgorithm = "", SerialNumber = "", Version = "", Subject = "", SubjectAltNames = "", Md5 = "", Sha1 = "", Sha256 = "", FriendlyName = "";
		internal int KeyLength, UsageFlags;
		internal void SetRawData(byte[] value) { rawData = value; }
		internal void SetEffectiveDate(string value) { EffectiveDate = value; }
		internal void SetExpirationDate(string value) { ExpirationDate = value; }
		internal void SetPublicKey(string value) { PublicKey = value; }
		internal void SetIssuer(string value) { Issuer = value; }
		internal void SetPublicKeyAlgorithm(string value) { PublicKeyAlgorithm = value; }
		internal void SetLocalKeyId(string value) { LocalKeyId = value; }
		internal void SetSignatureAlgorithm(string value) { SignatureAlgorithm = value; }
		internal void SetKeyLength(int value) { KeyLength = value; }
		internal void SetSerialNumber(string value) { SerialNumber = value; }
		internal void SetVersion(string value) { Version = value; }
		internal void SetSubject(string value) { Subject = value; }
		internal void SetSubjectAltNames(string value) { SubjectAltNames = value; }
		internal void SetMd5(string value) { Md5 = value; }
		internal void SetSha1(string value) { Sha1 = value; }
		internal void SetSha256(string value) { Sha256 = value; }
		internal void SetUsageFlags(int value) { UsageFlags = value; }
		internal void SetFriendlyName(string value) { FriendlyName = value; }
		internal string GetSha1() { return Sha1; }
		internal string GetSubject() { return Subject; }
		internal byte[] GetRawData() { return rawData; }
	}

	/// <summary>
	/// A store of certificates: Password the password, SourceData the source (bytes or file name), StoreType the store type, Entries the CertificateEntry list,
	/// SelectedSubject the selected subject, SelectedThumbprint the selected SHA-1 thumbprint, KeyProvider the key provider asked for. Store types 2/3 go to
	/// LoadPkcs12, 11/12 to LoadPkcs7, the others to the PEM/DER reader here (even types from 6 on name a file).
	/// </summary>
	class PkcsStoreBase : IKeyStore, IDisposable {
		/// <summary>
		/// Open turns a null password into "", so PemPassword is never handed null.
		/// </summary>
		protected internal string Password = "";
		protected internal byte[] SourceData = ConnectionBase.EmptyBytes;
		protected internal int StoreType;
		/// <summary>
		/// CertificateEntry objects are kept in load order. The order matters because Match keeps
		/// the last subject match it finds.
		/// </summary>
		protected internal ObjectList Entries = new ObjectList();
		protected internal string SelectedSubject = "", SelectedThumbprint = "";
		protected internal int KeyProvider;
		/// <summary>PKCS#8 encodings of the PEM private keys read.</summary>
		readonly ObjectList keys = new ObjectList();

		public PkcsStoreBase() {
		}

		/// <summary>
		/// Close runs first, so reopening a store drops the previous entries, keys and selection.
		/// </summary>
		public virtual void Open(int storeType, byte[] data, string password) {
			Close();
			Password = password ?? "";
			SourceData = PacketUtil.CopyBytes(data);
			StoreType = storeType;
			// The tests run in this order, so types 2 and 3 reach LoadPkcs12 before the "< 6"
			// rejection catches them. In this class LoadPkcs12 and LoadPkcs7 still end in error
			// 702. For example, type 4 is rejected, type 6 names a PEM file, and type 7 is read
			// directly from the bytes in data.
			if (storeType == 2 || storeType == 3)
				LoadPkcs12(storeType, data, Password);
			else if (storeType == 11 || storeType == 12)
				LoadPkcs7(storeType, data, Password);
			else if (storeType < 6 || storeType == 20 || storeType == 23 || storeType == 99)
				RejectUnsupported(CertificateChecker.StoreTypeName(storeType));
			else
				LoadPem(storeType, data);
		}

		/// <summary>
		/// Only the loaded contents and the selection are cleared. Password, SourceData and
		/// StoreType keep their values until the next Open sets them.
		/// </summary>
		public virtual void Close() {
			Entries.Clear();
			keys.Clear();
			SelectedSubject = SelectedThumbprint = "";
		}

		public void Dispose() {
			Close();
		}

		/// <summary>The store types whose data is a file name (PEM key, public key, SSH, PPK, XML, JWK and BCFKS files).</summary>
		static readonly int[] FileTypes = { 6, 8, 13, 14, 16, 18, 21 };

		void LoadPem(int storeType, byte[] data) {
			// For these types data holds a UTF-8 path. A missing file fails with 303 before
			// anything is read, and the file's bytes then replace data for the checks below.
			if (Array.IndexOf(FileTypes, storeType) >= 0) {
				string path = PacketUtil.Utf8String(data);
				if (!File.Exists(path))
					throw new ErrorCodeException(303, "Could not open file (" + path + ").");
				data = CertificateChecker.ReadFileIfExists(path);
			}
			// A buffer that IsDerSequence accepts is taken as one DER certificate, and no PEM
			// reading follows. This call sits outside the try, so a bad buffer fails as 446 from
			// X509Cert.Decode, not as 271.
			if (PacketUtil.IsDerSequence(data)) {
				Add(X509Cert.Parse(data));
				return;
			}
			try {
				Org.BouncyCastle.OpenSsl.PemReader reader = new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(PacketUtil.BytesToString(data)), new PemPassword(Password));
				// ReadObject returns null at the end of the text, which ends the loop.
				// Certificates become entries. From a key pair only the private half is kept, and
				// bare private key parameters are kept as well. Anything else, such as a public
				// key, is skipped.
				for (object item = reader.ReadObject(); item != null; item = reader.ReadObject()) {
					if (item is Org.BouncyCastle.X509.X509Certificate)
						Add(X509Cert.Parse(((Org.BouncyCastle.X509.X509Certificate)item).GetEncoded()));
					else if (item is AsymmetricCipherKeyPair)
						keys.Add(new AsymmetricKeyHandle(((AsymmetricCipherKeyPair)item).Private).ToPkcs8());
					else if (item is AsymmetricKeyParameter && ((AsymmetricKeyParameter)item).IsPrivate)
						keys.Add(new AsymmetricKeyHandle((AsymmetricKeyParameter)item).ToPkcs8());
				}
			} catch (ErrorCodeException) {
				// An ErrorCodeException keeps its own code, for example 446 from X509Cert.Parse.
				// Any other failure from PemReader or from the key conversion becomes 271 below.
				throw;
			} catch (Exception ex) {
				throw new ErrorCodeException(ex, 271, "Cannot open certificate store: " + ex.Message);
			}
		}

		protected CertificateEntry Add(X509Cert certificate) {
			CertificateEntry entry = new CertificateEntry();
			entry.Certificate = certificate;
			// LocalKeyId is set to the formatted subject, which is the id KeyFor compares certId
			// against. Certificates with the same subject therefore share one LocalKeyId.
			entry.LocalKeyId = GetSubject(certificate);
			Entries.Add(entry);
			return entry;
		}

		/// <summary>
		/// PemReader asks this finder for the password when it meets an encrypted PEM block. The
		/// store password is passed as given, and it is "" when Open got null.
		/// </summary>
		sealed class PemPassword : Org.BouncyCastle.OpenSsl.IPasswordFinder {
			readonly string password;
			internal PemPassword(string password) {
				this.password = password;
			}
			public char[] GetPassword() {
				return password.ToCharArray();
			}
		}

		public virtual void LoadPkcs12(int storeType, byte[] data, string password) {
			RejectUnsupported(CertificateChecker.StoreTypeName(storeType));
		}

		public virtual void LoadPkcs7(int storeType, byte[] data, string password) {
			RejectUnsupported(CertificateChecker.StoreTypeName(storeType));
		}

		/// <exception cref="ErrorCodeException">always: this store does not do it.</exception>
		public virtual void RejectUnsupported(string storeType) {
			// Error 702 names the store type in its message. In this class LoadPkcs12, LoadPkcs7
			// and Save all end here.
			throw new ErrorCodeException(702, storeType + " is not supported by this certificate store.");
		}

		/// <summary>
		/// The entry whose encoding is derData, else the last whose subject is subjectDN ("*" any), else the last whose
		/// subject holds it.
		/// </summary>
		CertificateEntry Match(string subjectDN, byte[] derData) {
			// A DER match returns at once. Each subject match overwrites exact, so the last
			// matching entry wins, and partial is used only when exact stays null. With subjectDN
			// "*" every entry sets exact, so the last entry comes back unless derData equals some
			// entry's encoding. subjectDN must not be null, because Equals is called on it.
			CertificateEntry exact = null, partial = null;
			for (int i = 0; i < Entries.Count; i++) {
				CertificateEntry entry = (CertificateEntry)Entries[i];
				string subject = CertificateChecker.NormalizeName(GetSubject(entry.Certificate));
				if (PacketUtil.BytesEqual(CertificateChecker.ToDer(derData), GetEncoded(entry.Certificate)))
					return entry;
				if (subjectDN.Equals("*") || PacketUtil.SameIgnoreCase(subject, CertificateChecker.NormalizeName(subjectDN)))
					exact = entry;
				else if (subject.IndexOf(CertificateChecker.NormalizeName(subjectDN), StringComparison.OrdinalIgnoreCase) > -1)
					partial = entry;
			}
			return exact ?? partial;
		}

		public virtual string GetCertificateAlias(string subjectDN, byte[] derData) {
			CertificateEntry found = Match(subjectDN, derData);
			// Returns "" rather than null when nothing matches; otherwise it returns the alias
			// GetAlias builds.
			return found == null ? "" : GetAlias(found.Certificate);
		}

		public virtual CertificateHandle FindCertificate(string subjectDN, byte[] derData) {
			CertificateEntry found = Match(subjectDN, derData);
			return found == null ? null : ToHandle(found.Certificate);
		}

		/// <summary>
		/// Throws error 272 when Match finds nothing. On success the subject and SHA-1 thumbprint
		/// are kept in SelectedSubject and SelectedThumbprint until the next selection or Close.
		/// </summary>
		public virtual CertificateInfo SelectCertificate(string certId, byte[] certData) {
			CertificateEntry found = Match(certId, certData);
			if (found == null)
				throw new ErrorCodeException(272, "Cannot find specified certificate.");
			CertificateInfo info = Describe(found);
			SelectedSubject = info.Subject;
			SelectedThumbprint = info.GetSha1();
			return info;
		}

		/// <summary>The fields of an entry, as SelectCertificate gives them.</summary>
		internal CertificateInfo Describe(CertificateEntry entry) {
			// Each call rebuilds every field from the certificate. Only LocalKeyId, FriendlyName
			// and the three thumbprints come from the entry.
			X509Cert certificate = entry.Certificate;
			CertificateInfo info = new CertificateInfo();
			info.SetRawData(GetEncoded(certificate));
			info.SetEffectiveDate(GetEffectiveDate(certificate));
			info.SetExpirationDate(GetExpirationDate(certificate));
			info.SetPublicKey(GetPublicKey(certificate));
			info.SetIssuer(GetIssuer(certificate));
			info.SetPublicKeyAlgorithm(GetPublicKeyAlgorithm(certificate));
			info.SetLocalKeyId(entry.LocalKeyId);
			info.SetSignatureAlgorithm(GetSignatureAlgorithm(certificate));
			info.SetKeyLength(GetKeyLength(certificate));
			info.SetSerialNumber(GetSerialNumber(certificate));
			info.SetVersion(GetVersion(certificate));
			info.SetSubject(GetSubject(certificate));
			info.SetSubjectAltNames(GetSubjectAltNames(certificate));
			info.SetMd5(entry.GetMd5Thumbprint());
			info.SetSha1(entry.GetSha1Thumbprint());
			info.SetSha256(entry.GetSha256Thumbprint());
			info.SetUsageFlags(GetUsageFlags(certificate));
			info.SetFriendlyName(entry.FriendlyName);
			return info;
		}

		public virtual void ExportCertificates(CertificateManager manager) {
			for (int i = 0; i < Entries.Count; i++) {
				CertificateEntry entry = (CertificateEntry)Entries[i];
				// The private-key flag is true when the entry says so (SystemCertStore sets it
				// from the system store). It is also true when a PEM key loaded with the store
				// matches the entry's public key.
				manager.LogCertificateDetails(PacketUtil.ToPem(GetEncoded(entry.Certificate), "CERTIFICATE"), GetSubject(entry.Certificate), GetIssuer(entry.Certificate), GetSerialNumber(entry.Certificate), entry.HasPrivateKey || HasPrivateKeyFor(entry.LocalKeyId));
			}
		}

		/// <summary>The PKCS#8 encoding of the PEM private key whose public key is that of the certificate certId names, or null.</summary>
		byte[] KeyFor(string certId) {
			// Only entries whose LocalKeyId equals certId are tried, and each of them is tested
			// against every key, since several certificates can share a subject. A key matches
			// when the public key NamedKeyPair.GetPublic gives for it has the same
			// subjectPublicKey bits as the certificate. The first match wins, and null comes back
			// when no entry or no key matches.
			foreach (CertificateEntry entry in Entries)
				if (entry.LocalKeyId == certId)
					foreach (byte[] key in keys) {
						NamedKeyPair pair = new NamedKeyPair();
						pair.Private = PrivateKeyFactory.CreateKey(key);
						if (PacketUtil.BytesEqual(Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.GetPublic()).PublicKey.GetOctets(), entry.Certificate.Structure.SubjectPublicKeyInfo.PublicKey.GetOctets()))
							return key;
					}
			return null;
		}

		public virtual bool HasPrivateKeyFor(string certId) {
			return KeyFor(certId) != null;
		}

		public virtual string GetPrivateKeyPem(string certId) {
			// Returns "" when no key matches. Otherwise it returns the unencrypted PKCS#8 bytes
			// wrapped in a "PRIVATE KEY" PEM block.
			byte[] key = KeyFor(certId);
			return key == null ? "" : PacketUtil.BytesToString(PacketUtil.ToPem(key, "PRIVATE KEY"));
		}

		public virtual string GetFriendlyName(string id) {
			return "";
		}

		/// <summary>1 RSA, 2 DSA, 3 EC, 4 Ed25519/Ed448, -1 unknown or no key.</summary>
		public virtual int GetKeyAlgorithmIndex() {
			// Only the first key read counts. It is decoded as PKCS#8 and its algorithm OID is
			// looked up in the list. Ed448's OID is first mapped to Ed25519's, so both give 4. For
			// example, an EC key has OID 1.2.840.10045.2.1 at index 2 and gives 3. An OID outside
			// the list makes IndexOf return -1, and the method returns -1.
			if (keys.Count == 0)
				return -1;
			PrivateKeyInfo info = new PrivateKeyInfo();
			info.Decode((byte[])keys[0]);
			int index = Array.IndexOf(new[] { "1.2.840.113549.1.1.1", "1.2.840.10040.4.1", "1.2.840.10045.2.1", "1.3.101.112" }, info.Algorithm.Oid.Value == "1.3.101.113" ? "1.3.101.112" : info.Algorithm.Oid.Value);
			return index < 0 ? -1 : index + 1;
		}

		public virtual AsymmetricKeyHandle GetPrivateKey(string certId) {
			// Throws error 289 when no PEM key matches the certificate that certId names.
			byte[] key = KeyFor(certId);
			if (key == null)
				throw new ErrorCodeException(289, "Unable to parse private key");
			return new AsymmetricKeyHandle(PrivateKeyFactory.CreateKey(key));
		}

		/// <exception cref="ErrorCodeException">always: only PFX stores are written.</exception>
		public virtual void Save(string certs, int certsAlg, int certsIter, int macIter, Certificate keyParams, CertificateInfo certInfo, ObjectList extKeys, string key, int lkID, string lkScheme, string lkResp) {
			// Calls RejectUnsupported with the name of the type the store was opened with.
			RejectUnsupported(CertificateChecker.StoreTypeName(StoreType));
		}

		// The fields of an X.509 certificate.
		internal byte[] GetEncoded(X509Cert certificate) {
			// These are the bytes X509Cert.Decode re-encoded as DER, not the buffer the caller
			// passed in.
			return certificate.GetEncoded();
		}
		internal static string GetSubject(X509Cert certificate) {
			return CertificateChecker.FormatName(certificate.Structure.Subject);
		}
		/// <summary>The alias: the subject's common name, or the whole subject when it has none.</summary>
		internal static string GetAlias(X509Cert certificate) {
			System.Collections.Generic.IList<string> names = certificate.Structure.Subject.GetValueList(X509Name.CN);
			// The subject may hold several CN values; the last one in X509Name's list is used.
			// With no CN, the formatted subject is returned instead.
			return names.Count > 0 ? names[names.Count - 1] : GetSubject(certificate);
		}
		internal string GetIssuer(X509Cert certificate) {
			return CertificateChecker.FormatName(certificate.Structure.Issuer);
		}
		/// <summary>The serial number in hex, as openssl shows it.</summary>
		internal string GetSerialNumber(X509Cert certificate) {
			// ToByteArrayUnsigned drops the sign byte that DER keeps. Serial 255 is encoded as 00
			// FF, so it becomes the single byte FF before it is turned into hex and upper-cased.
			return PacketUtil.ToHex(certificate.Structure.SerialNumber.Value.ToByteArrayUnsigned()).ToUpperInvariant();
		}
		internal string GetEffectiveDate(X509Cert certificate) {
			// The invariant culture keeps this format the same whatever the machine's locale.
			return certificate.Structure.StartDate.ToDateTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		}
		internal string GetExpirationDate(X509Cert certificate) {
			return certificate.Structure.EndDate.ToDateTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		}
		/// <summary>The public key, hex.</summary>
		internal string GetPublicKey(X509Cert certificate) {
			return PacketUtil.ToHex(certificate.Structure.SubjectPublicKeyInfo.PublicKey.GetOctets());
		}
		internal string GetPublicKeyAlgorithm(X509Cert certificate) {
			return certificate.Structure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id;
		}
		internal string GetSignatureAlgorithm(X509Cert certificate) {
			return certificate.Structure.SignatureAlgorithm.Algorithm.Id;
		}
		/// <summary>The key length in bits.</summary>
		internal int GetKeyLength(X509Cert certificate) {
			// PublicKeyFactory rebuilds the key to find its size: the modulus bits for RSA, the
			// curve's field size for EC, and the bits of p for DSA. Any other key falls back to
			// its key octets times 8, so a 32-byte Ed25519 key gives 256.
			AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(certificate.Structure.SubjectPublicKeyInfo);
			if (key is Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)
				return ((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)key).Modulus.BitLength;
			if (key is Org.BouncyCastle.Crypto.Parameters.ECKeyParameters)
				return ((Org.BouncyCastle.Crypto.Parameters.ECKeyParameters)key).Parameters.Curve.FieldSize;
			if (key is Org.BouncyCastle.Crypto.Parameters.DsaKeyParameters)
				return ((Org.BouncyCastle.Crypto.Parameters.DsaKeyParameters)key).Parameters.P.BitLength;
			return certificate.Structure.SubjectPublicKeyInfo.PublicKey.GetOctets().Length * 8;
		}
		internal string GetVersion(X509Cert certificate) {
			return "X509v" + certificate.Structure.Version;
		}
		internal static string GetSubjectAltNames(X509Cert certificate) {
			byte[] names = CertificateChecker.ExtensionValue(certificate, "2.5.29.17");
			return names == null ? "" : CertificateChecker.DecodeSubjectAltNames(names);
		}
		internal int GetUsageFlags(X509Cert certificate) {
			return CertificateChecker.DecodeKeyUsage(CertificateChecker.ExtensionValue(certificate, "2.5.29.15"));
		}
		internal CertificateHandle ToHandle(X509Cert certificate) {
			return new CertificateHandle(certificate);
		}
	}

	/// <summary>A system store by name ("MY", "Root", "CA", …): location 0 the current user's, 1 the machine's, read through X509Store.</summary>
	sealed class SystemCertStore : PkcsStoreBase {
		public override void Open(int storeType, byte[] data, string password) {
			Close();
			StoreType = storeType;
			SourceData = PacketUtil.CopyBytes(data);
			// data holds the store name in UTF-8. storeType 1 opens the machine's store, and any
			// other value opens the current user's. Password is not set by this Open.
			System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store(PacketUtil.Utf8String(data), storeType == 1 ? System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine : System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
			try {
				store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
				// Each certificate is parsed from its raw DER. Its friendly name, and whether the
				// system holds its private key, are stored on the entry, and ExportCertificates
				// reports them.
				foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate in store.Certificates) {
					CertificateEntry entry = Add(X509Cert.Parse(certificate.RawData));
					entry.FriendlyName = certificate.FriendlyName ?? "";
					entry.HasPrivateKey = certificate.HasPrivateKey;
				}
			} catch (Exception ex) {
				// This catch takes every exception, including an ErrorCodeException from
				// X509Cert.Parse. Any failure, even partway through the list, therefore surfaces
				// as 271, and entries added before the failure stay in Entries.
				throw new ErrorCodeException(ex, 271, "Cannot open certificate store: " + ex.Message);
			} finally {
				// This runs on success and on failure alike, so the X509Store is closed however
				// the method ends.
				store.Close();
			}
		}
	}

	/// <summary>A Windows system store through the native CryptoAPI.</summary>
	sealed class NativeCertStore : PkcsStoreBase {
		public override void Open(int storeType, byte[] data, string password) {
			Close();
			StoreType = storeType;
			// Unlike SystemCertStore, this Open does not set SourceData, and its entries get no
			// friendly name or private-key flag. A certificate that fails to parse stops the loop
			// with error 446 from X509Cert.Parse.
			foreach (byte[] certificate in CryptoApi.ReadSystemStore(storeType, PacketUtil.Utf8String(data)))
				Add(X509Cert.Parse(certificate));
		}
	}
}
