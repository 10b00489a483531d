// The certificate store base: a store of PEM or DER certificates (and PEM private keys) from a file or a buffer, the
// X.509 field readers its subclasses use, and the store interfaces and records CertificateManager works with.
using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace App.Cryptography {
	/// <summary>A store CertificateManager opens, lists and closes.</summary>
	interface IKeyStore {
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
			return PrivateKeyInfoFactory.CreatePrivateKeyInfo(Key).GetDerEncoded();
		}
	}

	/// <summary>The fields of a selected certificate.</summary>
	sealed class CertificateInfo {
		byte[] rawData = ConnectionBase.EmptyBytes;
		internal string EffectiveDate = "", ExpirationDate = "", PublicKey = "", Issuer = "", PublicKeyAlgorithm = "", LocalKeyId = "", SignatureAlgorithm = "", SerialNumber = "", Version = "", Subject = "", SubjectAltNames = "", Md5 = "", Sha1 = "", Sha256 = "", FriendlyName = "";
		internal int KeyLength, UsageFlags;
		internal void S(byte[] value) { rawData = value; }
		internal void E(string value) { EffectiveDate = value; }
		internal void V(string value) { ExpirationDate = value; }
		internal void y(string value) { PublicKey = value; }
		internal void U(string value) { Issuer = value; }
		internal void D(string value) { PublicKeyAlgorithm = value; }
		internal void K(string value) { LocalKeyId = value; }
		internal void b(string value) { SignatureAlgorithm = value; }
		internal void P(int value) { KeyLength = value; }
		internal void M(string value) { SerialNumber = value; }
		internal void t(string value) { Version = value; }
		internal void a(string value) { Subject = value; }
		internal void c(string value) { SubjectAltNames = value; }
		internal void w(string value) { Md5 = value; }
		internal void R(string value) { Sha1 = value; }
		internal void N(string value) { Sha256 = value; }
		internal void Z(int value) { UsageFlags = value; }
		internal void f(string value) { FriendlyName = value; }
		internal string R() { return Sha1; }
		internal string GetSubject() { return Subject; }
		internal byte[] GetRawData() { return rawData; }
	}

	/// <summary>
	/// A store of certificates: F password, s source (bytes or file name), X store type, bdl the CertificateEntry list,
	/// bdm the selected subject, bdo the selected SHA-1 thumbprint, n the key provider asked for. Store types 2/3 go to
	/// LoadPkcs12, 11/12 to LoadPkcs7, the others to the PEM/DER reader here (even types from 6 on name a file).
	/// </summary>
	class PkcsStoreBase : IKeyStore, IDisposable {
		protected internal string F = "";
		protected internal byte[] s = ConnectionBase.EmptyBytes;
		protected internal int X;
		protected internal ObjectList bdl = new ObjectList();
		protected internal string bdm = "", bdo = "";
		protected internal int n;
		/// <summary>PKCS#8 encodings of the PEM private keys read.</summary>
		readonly ObjectList keys = new ObjectList();

		public PkcsStoreBase() {
		}

		public virtual void Open(int storeType, byte[] data, string password) {
			Close();
			F = password ?? "";
			s = PacketUtil.R(data);
			X = storeType;
			if (storeType == 2 || storeType == 3)
				LoadPkcs12(storeType, data, F);
			else if (storeType == 11 || storeType == 12)
				LoadPkcs7(storeType, data, F);
			else if (storeType < 6 || storeType == 20 || storeType == 23 || storeType == 99)
				RejectUnsupported(CertificateChecker.StoreTypeName(storeType));
			else
				LoadPem(storeType, data);
		}

		public virtual void Close() {
			bdl.Clear();
			keys.Clear();
			bdm = bdo = "";
		}

		public void Dispose() {
			Close();
		}

		/// <summary>The store types whose data is a file name (PEM key, public key, SSH, PPK, XML, JWK and BCFKS files).</summary>
		static readonly int[] FileTypes = { 6, 8, 13, 14, 16, 18, 21 };

		void LoadPem(int storeType, byte[] data) {
			if (Array.IndexOf(FileTypes, storeType) >= 0) {
				string path = PacketUtil.GetString(data);
				if (!File.Exists(path))
					throw new QuicException(303, "Could not open file (" + path + ").");
				data = CertificateChecker.DL(path);
			}
			if (PacketUtil.uu(data)) {
				Add(X509Cert.Parse(data));
				return;
			}
			try {
				Org.BouncyCastle.OpenSsl.PemReader reader = new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(PacketUtil.BytesToString(data)), new PemPassword(F));
				for (object item = reader.ReadObject(); item != null; item = reader.ReadObject()) {
					if (item is Org.BouncyCastle.X509.X509Certificate)
						Add(X509Cert.Parse(((Org.BouncyCastle.X509.X509Certificate)item).GetEncoded()));
					else if (item is AsymmetricCipherKeyPair)
						keys.Add(new AsymmetricKeyHandle(((AsymmetricCipherKeyPair)item).Private).ToPkcs8());
					else if (item is AsymmetricKeyParameter && ((AsymmetricKeyParameter)item).IsPrivate)
						keys.Add(new AsymmetricKeyHandle((AsymmetricKeyParameter)item).ToPkcs8());
				}
			} catch (QuicException) {
				throw;
			} catch (Exception ex) {
				throw new QuicException(ex, 271, "Cannot open certificate store: " + ex.Message);
			}
		}

		protected CertificateEntry Add(X509Cert certificate) {
			CertificateEntry entry = new CertificateEntry();
			entry.Certificate = certificate;
			entry.LocalKeyId = N(certificate);
			bdl.Add(entry);
			return entry;
		}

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

		/// <exception cref="QuicException">always: this store does not do it.</exception>
		public virtual void RejectUnsupported(string storeType) {
			throw new QuicException(702, storeType + " is not supported by this certificate store.");
		}

		/// <summary>
		/// The entry whose encoding is derData, else the last whose subject is subjectDN ("*" any), else the last whose
		/// subject holds it.
		/// </summary>
		CertificateEntry Match(string subjectDN, byte[] derData) {
			CertificateEntry exact = null, partial = null;
			for (int i = 0; i < bdl.Count; i++) {
				CertificateEntry entry = (CertificateEntry)bdl[i];
				string subject = CertificateChecker.HX(N(entry.Certificate));
				if (PacketUtil.R(CertificateChecker.K(derData), D(entry.Certificate)))
					return entry;
				if (subjectDN.Equals("*") || PacketUtil.iy(subject, CertificateChecker.HX(subjectDN)))
					exact = entry;
				else if (subject.IndexOf(CertificateChecker.HX(subjectDN), StringComparison.OrdinalIgnoreCase) > -1)
					partial = entry;
			}
			return exact ?? partial;
		}

		public virtual string GetCertificateAlias(string subjectDN, byte[] derData) {
			CertificateEntry found = Match(subjectDN, derData);
			return found == null ? "" : J(found.Certificate);
		}

		public virtual CertificateHandle FindCertificate(string subjectDN, byte[] derData) {
			CertificateEntry found = Match(subjectDN, derData);
			return found == null ? null : wH(found.Certificate);
		}

		public virtual CertificateInfo SelectCertificate(string certId, byte[] certData) {
			CertificateEntry found = Match(certId, certData);
			if (found == null)
				throw new QuicException(272, "Cannot find specified certificate.");
			CertificateInfo info = Describe(found);
			bdm = info.Subject;
			bdo = info.R();
			return info;
		}

		/// <summary>The fields of an entry, as SelectCertificate gives them.</summary>
		internal CertificateInfo Describe(CertificateEntry entry) {
			X509Cert certificate = entry.Certificate;
			CertificateInfo info = new CertificateInfo();
			info.S(D(certificate));
			info.E(c(certificate));
			info.V(P(certificate));
			info.y(g(certificate));
			info.U(U(certificate));
			info.D(V(certificate));
			info.K(entry.LocalKeyId);
			info.b(R(certificate));
			info.P(q(certificate));
			info.M(O(certificate));
			info.t(M(certificate));
			info.a(N(certificate));
			info.c(ws(certificate));
			info.w(entry.GetMd5Thumbprint());
			info.R(entry.GetSha1Thumbprint());
			info.N(entry.GetSha256Thumbprint());
			info.Z(ww(certificate));
			info.f(entry.FriendlyName);
			return info;
		}

		public virtual void ExportCertificates(CertificateManager manager) {
			for (int i = 0; i < bdl.Count; i++) {
				CertificateEntry entry = (CertificateEntry)bdl[i];
				manager.LogCertificateDetails(PacketUtil.M(D(entry.Certificate), "CERTIFICATE"), N(entry.Certificate), U(entry.Certificate), O(entry.Certificate), entry.HasPrivateKey || HasPrivateKeyFor(entry.LocalKeyId));
			}
		}

		/// <summary>The PKCS#8 encoding of the PEM private key whose public key is that of the certificate certId names, or null.</summary>
		byte[] KeyFor(string certId) {
			foreach (CertificateEntry entry in bdl)
				if (entry.LocalKeyId == certId)
					foreach (byte[] key in keys) {
						EcPrivateKey pair = new EcPrivateKey();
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
			byte[] key = KeyFor(certId);
			return key == null ? "" : PacketUtil.ua(PacketUtil.M(key, "PRIVATE KEY"));
		}

		public virtual string GetFriendlyName(string id) {
			return "";
		}

		/// <summary>1 RSA, 2 DSA, 3 EC, 4 Ed25519/Ed448, -1 unknown or no key.</summary>
		public virtual int GetKeyAlgorithmIndex() {
			if (keys.Count == 0)
				return -1;
			PrivateKeyInfo info = new PrivateKeyInfo();
			info.L((byte[])keys[0]);
			int index = Array.IndexOf(new[] { "1.2.840.113549.1.1.1", "1.2.840.10040.4.1", "1.2.840.10045.2.1", "1.3.101.112" }, info.bgc.i.C == "1.3.101.113" ? "1.3.101.112" : info.bgc.i.C);
			return index < 0 ? -1 : index + 1;
		}

		public virtual AsymmetricKeyHandle GetPrivateKey(string certId) {
			byte[] key = KeyFor(certId);
			if (key == null)
				throw new QuicException(289, "Unable to parse private key");
			return new AsymmetricKeyHandle(PrivateKeyFactory.CreateKey(key));
		}

		/// <exception cref="QuicException">always: only PFX stores are written.</exception>
		public virtual void Save(string certs, int certsAlg, int certsIter, int macIter, Certificate keyParams, CertificateInfo certInfo, ObjectList extKeys, string key, int lkID, string lkScheme, string lkResp) {
			RejectUnsupported(CertificateChecker.StoreTypeName(X));
		}

		// The fields of an X.509 certificate.
		internal byte[] D(X509Cert certificate) {
			return certificate.w();
		}
		internal static string N(X509Cert certificate) {
			return CertificateChecker.FormatName(certificate.Structure.Subject);
		}
		/// <summary>The alias: the subject's common name, or the whole subject when it has none.</summary>
		internal static string J(X509Cert certificate) {
			System.Collections.Generic.IList<string> names = certificate.Structure.Subject.GetValueList(X509Name.CN);
			return names.Count > 0 ? names[names.Count - 1] : N(certificate);
		}
		internal string U(X509Cert certificate) {
			return CertificateChecker.FormatName(certificate.Structure.Issuer);
		}
		/// <summary>The serial number in hex, as openssl shows it.</summary>
		internal string O(X509Cert certificate) {
			return PacketUtil.ToHex(certificate.Structure.SerialNumber.Value.ToByteArrayUnsigned()).ToUpperInvariant();
		}
		internal string c(X509Cert certificate) {
			return certificate.Structure.StartDate.ToDateTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		}
		internal string P(X509Cert certificate) {
			return certificate.Structure.EndDate.ToDateTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		}
		/// <summary>The public key, hex.</summary>
		internal string g(X509Cert certificate) {
			return PacketUtil.ToHex(certificate.Structure.SubjectPublicKeyInfo.PublicKey.GetOctets());
		}
		internal string V(X509Cert certificate) {
			return certificate.Structure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id;
		}
		internal string R(X509Cert certificate) {
			return certificate.Structure.SignatureAlgorithm.Algorithm.Id;
		}
		/// <summary>The key length in bits.</summary>
		internal int q(X509Cert certificate) {
			AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(certificate.Structure.SubjectPublicKeyInfo);
			if (key is Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)
				return ((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)key).Modulus.BitLength;
			if (key is Org.BouncyCastle.Crypto.Parameters.ECKeyParameters)
				return ((Org.BouncyCastle.Crypto.Parameters.ECKeyParameters)key).Parameters.Curve.FieldSize;
			if (key is Org.BouncyCastle.Crypto.Parameters.DsaKeyParameters)
				return ((Org.BouncyCastle.Crypto.Parameters.DsaKeyParameters)key).Parameters.P.BitLength;
			return certificate.Structure.SubjectPublicKeyInfo.PublicKey.GetOctets().Length * 8;
		}
		internal string M(X509Cert certificate) {
			return "X509v" + certificate.Structure.Version;
		}
		internal static string ws(X509Cert certificate) {
			byte[] names = CertificateChecker.ExtensionValue(certificate, "2.5.29.17");
			return names == null ? "" : CertificateChecker.DecodeSubjectAltNames(names);
		}
		internal int ww(X509Cert certificate) {
			return CertificateChecker.DecodeKeyUsage(CertificateChecker.ExtensionValue(certificate, "2.5.29.15"));
		}
		internal CertificateHandle wH(X509Cert certificate) {
			return new CertificateHandle(certificate);
		}
	}

	/// <summary>A system store by name ("MY", "Root", "CA", …): location 0 the current user's, 1 the machine's, read through X509Store.</summary>
	sealed class SystemCertStore : PkcsStoreBase {
		public override void Open(int storeType, byte[] data, string password) {
			Close();
			X = storeType;
			s = PacketUtil.R(data);
			System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store(PacketUtil.GetString(data), storeType == 1 ? System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine : System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
			try {
				store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
				foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate in store.Certificates) {
					CertificateEntry entry = Add(X509Cert.Parse(certificate.RawData));
					entry.FriendlyName = certificate.FriendlyName ?? "";
					entry.HasPrivateKey = certificate.HasPrivateKey;
				}
			} catch (Exception ex) {
				throw new QuicException(ex, 271, "Cannot open certificate store: " + ex.Message);
			} finally {
				store.Close();
			}
		}
	}

	/// <summary>A Windows system store through the native CryptoAPI.</summary>
	sealed class NativeCertStore : PkcsStoreBase {
		public override void Open(int storeType, byte[] data, string password) {
			Close();
			X = storeType;
			foreach (byte[] certificate in CryptoApi.ReadSystemStore(storeType, PacketUtil.GetString(data)))
				Add(X509Cert.Parse(certificate));
		}
	}
}
