// Certificate helpers of the stores and of CertificateManager: file reading, DER and name normalizing, thumbprints,
// PBES2, the PFX writer, key import and export, the X.509 extension codecs, chain signature checks, OCSP and CRL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace App.Cryptography {
	static partial class CertificateChecker {
		/// <summary>The form ExportKey and ExportPrivateKey write: 0 PKCS#8, 1 the key type's own (PKCS#1, SEC1).</summary>
		internal static int KeyFormat;

		/// <summary>The file's bytes, null when there is no such file.</summary>
		internal static byte[] ReadFileIfExists(string path) {
			return File.Exists(path) ? File.ReadAllBytes(path) : null;
		}
		internal static byte[] ReadFileBytes(string path) {
			return File.ReadAllBytes(path);
		}

		/// <summary>The DER of an encoding given as DER, PEM or base64; null gives the empty array.</summary>
		internal static byte[] ToDer(byte[] data) {
			if (data == null || data.Length == 0 || PacketUtil.IsDerSequence(data))
				return data ?? ConnectionBase.EmptyBytes;
			try {
				return PacketUtil.DecodeBytes(1, data);
			} catch (FormatException) {
				return data;
			}
		}

		/// <summary>A distinguished name in one form for matching: its parts trimmed, attribute names upper case, ", " between.</summary>
		internal static string NormalizeName(string name) {
			List<string> parts = new List<string>();
			StringBuilder part = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i <= (name ?? "").Length; i++) {
				char ch = i < name.Length ? name[i] : ',';
				if (ch == '"')
					quoted = !quoted;
				if (ch == '\\' && i + 1 < name.Length) {
					part.Append(ch).Append(name[++i]);
					continue;
				}
				if ((ch == ',' || ch == ';') && !quoted) {
					string text = part.ToString().Trim();
					int equals = text.IndexOf('=');
					if (equals > 0)
						text = text.Substring(0, equals).Trim().ToUpperInvariant() + "=" + text.Substring(equals + 1).Trim();
					if (text.Length > 0)
						parts.Add(text);
					part.Length = 0;
				} else
					part.Append(ch);
			}
			return string.Join(", ", parts);
		}

		/// <summary>A name as the library shows it: the most specific part first, "CN=leaf, O=Org, C=US".</summary>
		internal static string FormatName(X509Name name) {
			IList<DerObjectIdentifier> oids = name.GetOidList();
			IList<string> values = name.GetValueList();
			StringBuilder text = new StringBuilder();
			for (int i = oids.Count - 1; i >= 0; i--) {
				string symbol;
				if (!X509Name.DefaultSymbols.TryGetValue(oids[i], out symbol))
					symbol = oids[i].Id;
				string value = values[i];
				if (value.IndexOfAny(",+=\"\n<>#;".ToCharArray()) >= 0)
					value = "\"" + value.Replace("\"", "\"\"") + "\"";
				text.Append(text.Length == 0 ? "" : ", ").Append(symbol).Append('=').Append(value);
			}
			return text.ToString();
		}

		/// <summary>The hex digest (upper case) of data by hash name: a certificate's thumbprint.</summary>
		internal static string Thumbprint(string hashName, byte[] data) {
			return PacketUtil.ToHex(CryptoHelpers.ComputeHashOfBytes(hashName, data)).ToUpperInvariant();
		}

		/// <summary>The value (the extnValue octets) of the certificate's extension, null when it has none.</summary>
		internal static byte[] ExtensionValue(X509Cert certificate, string oid) {
			X509Extensions extensions = certificate.Structure.TbsCertificate.Extensions;
			X509Extension extension = extensions == null ? null : extensions.GetExtension(new DerObjectIdentifier(oid));
			return extension == null ? null : extension.Value.GetOctets();
		}

		/// <summary>
		/// PBES2 (PKCS#5): the key is PBKDF2 of the UTF-8 password with the PRF ("hmacsha256"), the cipher
		/// AES-128-CBC, AES-256-CBC or DES-EDE3-CBC with PKCS#7 padding; encrypt true encrypts, false decrypts.
		/// </summary>
		internal static byte[] Pbes2Crypt(byte[] data, string password, string cipherName, byte[] salt, bool encrypt, string prfName, int iterations, byte[] iv) {
			int keyLength = cipherName == "AES-256-CBC" ? 32 : cipherName == "AES-128-CBC" ? 16 : 24;
			byte[] key = CryptoHelpers.DeriveKeyPbkdf2(iterations, prfName.Replace("hmac", ""), salt, PacketUtil.ToUtf8Bytes(password ?? ""), keyLength);
			SymmetricAlgorithm cipher = CryptoHelpers.CreateSymmetricAlgorithm(cipherName.StartsWith("AES", StringComparison.Ordinal) ? "aes" : "3des");
			CryptoHelpers.SetCipherMode(cipher, CipherMode.CBC);
			CryptoHelpers.SetPaddingMode(cipher, PaddingMode.PKCS7);
			try {
				using (ICryptoTransform transform = encrypt ? cipher.CreateEncryptor(key, iv) : cipher.CreateDecryptor(key, iv))
					return transform.TransformFinalBlock(data, 0, data.Length);
			} catch (CryptographicException ex) {
				throw new ErrorCodeException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		/// <summary>
		/// Writes a PFX: the certificates (PEM or base64 DER, several allowed) with the private key of keyParams under
		/// the password. certsAlg 0 encrypts the certificates with PBES2 AES-256, 1 with 3DES, 2 leaves them plain;
		/// the key is always PBES2 AES-256. certInfo gives the friendly name; extKeys adds further keys (NamedKeyPair).
		/// BouncyCastle's PFX writer uses its own iteration counts, so certsIter and macIter are not applied.
		/// </summary>
		internal static byte[] BuildPfx(string certs, int certsAlg, string password, int certsIter, int macIter, Certificate keyParams, CertificateInfo certInfo, ObjectList extKeys, int lkID, string lkScheme, string lkResp) {
			List<X509CertificateEntry> chain = new List<X509CertificateEntry>();
			string text = certs ?? "";
			if (text.IndexOf("-----BEGIN", StringComparison.Ordinal) >= 0) {
				Org.BouncyCastle.OpenSsl.PemReader reader = new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(text));
				for (object item = reader.ReadObject(); item != null; item = reader.ReadObject())
					if (item is BcCertificate)
						chain.Add(new X509CertificateEntry((BcCertificate)item));
			} else if (text.Trim().Length > 0)
				chain.Add(new X509CertificateEntry(new BcCertificate(X509CertificateStructure.GetInstance(Convert.FromBase64String(text.Trim())))));
			if (keyParams != null && keyParams.GetRawData().Length > 0)
				chain.Insert(0, new X509CertificateEntry(new BcCertificate(keyParams.GetX509Cert().Structure)));
			Pkcs12StoreBuilder builder = new Pkcs12StoreBuilder();
			builder.SetKeyAlgorithm(NistObjectIdentifiers.IdAes256Cbc, Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdHmacWithSha256);
			if (certsAlg == 1)
				builder.SetCertAlgorithm(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc);
			else if (certsAlg != 2)
				builder.SetCertAlgorithm(NistObjectIdentifiers.IdAes256Cbc, Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdHmacWithSha256);
			builder.SetUseDerEncoding(true);
			Org.BouncyCastle.Pkcs.Pkcs12Store store = builder.Build();
			string alias = certInfo != null && certInfo.FriendlyName.Length > 0 ? certInfo.FriendlyName : "1";
			AsymmetricKeyHandle key = keyParams == null ? null : keyParams.PrivateKey;
			if (key != null)
				store.SetKeyEntry(alias, new AsymmetricKeyEntry(key.Key), chain.ToArray());
			else
				for (int i = 0; i < chain.Count; i++)
					store.SetCertificateEntry(i == 0 ? alias : alias + "-" + i, chain[i]);
			for (int i = 0; extKeys != null && i < extKeys.Count; i++) {
				NamedKeyPair extra = extKeys[i] as NamedKeyPair;
				if (extra != null && extra.HasPrivateKey())
					store.SetKeyEntry(extra.Name.Length > 0 ? extra.Name : "key" + i, new AsymmetricKeyEntry(extra.Private), new X509CertificateEntry[0]);
			}
			using (MemoryStream output = new MemoryStream()) {
				store.Save(output, (password ?? "").ToCharArray(), new SecureRandom());
				return output.ToArray();
			}
		}

		/// <summary>The factory of private keys (RSA, DSA).</summary>
		internal static AsymmetricKeyFactory GetKeyFactory(string algorithm) {
			return new AsymmetricKeyFactory();
		}

		/// <summary>Reads a PKCS#8 key into key: kind 3 an EC key, 4 an Ed25519/Ed448 key.</summary>
		internal static void LoadPkcs8Key(NamedKeyPair key, int kind, byte[] pkcs8) {
			AsymmetricKeyParameter parameters = PrivateKeyFactory.CreateKey(pkcs8);
			bool edwards = parameters is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters || parameters is Org.BouncyCastle.Crypto.Parameters.Ed448PrivateKeyParameters;
			if (kind == 3 && !(parameters is Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters) || kind == 4 && !edwards)
				throw new ErrorCodeException(289, "Unable to parse private key");
			key.Private = parameters;
		}

		/// <summary>The key for the key provider asked for (KeyProvider of the store); BouncyCastle's serves every provider here.</summary>
		internal static NamedKeyPair ForProvider(NamedKeyPair key, int provider) {
			return key;
		}

		internal static string ExportKey(NamedKeyPair key) {
			return ExportPrivateKey(key, "");
		}

		/// <summary>Reads a PEM private or public key, or base64 PKCS#8 or SubjectPublicKeyInfo, into key.</summary>
		internal static void ImportKey(NamedKeyPair key, string text) {
			text = text ?? "";
			if (text.IndexOf("-----BEGIN", StringComparison.Ordinal) >= 0) {
				object item = new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(text)).ReadObject();
				if (item is AsymmetricCipherKeyPair) {
					key.Private = ((AsymmetricCipherKeyPair)item).Private;
					key.Public = ((AsymmetricCipherKeyPair)item).Public;
				} else if (item is AsymmetricKeyParameter)
					if (((AsymmetricKeyParameter)item).IsPrivate)
						key.Private = (AsymmetricKeyParameter)item;
					else
						key.Public = (AsymmetricKeyParameter)item;
				else
					throw new ErrorCodeException(289, "Unable to parse key: no key found.");
				return;
			}
			byte[] der = Convert.FromBase64String(text.Trim());
			try {
				key.Private = PrivateKeyFactory.CreateKey(der);
			} catch (Exception) {
				key.Public = PublicKeyFactory.CreateKey(der);
			}
		}

		/// <summary>The private key as PEM: encrypted PKCS#8 (PKCS#12 PBE, SHA-1 and 3DES) with a password, else by KeyFormat.</summary>
		internal static string ExportPrivateKey(NamedKeyPair key, string password) {
			Org.BouncyCastle.Utilities.IO.Pem.PemObjectGenerator generator;
			if (!string.IsNullOrEmpty(password)) {
				Org.BouncyCastle.OpenSsl.Pkcs8Generator pkcs8 = new Org.BouncyCastle.OpenSsl.Pkcs8Generator(key.Private, Org.BouncyCastle.OpenSsl.Pkcs8Generator.PbeSha1_3DES);
				pkcs8.Password = password.ToCharArray();
				generator = pkcs8;
			} else if (KeyFormat == 1)
				generator = new Org.BouncyCastle.OpenSsl.MiscPemGenerator(key.Private);
			else
				generator = new Org.BouncyCastle.OpenSsl.Pkcs8Generator(key.Private);
			return WritePem(generator);
		}

		internal static string ExportPublicKey(NamedKeyPair key) {
			return WritePem(new Org.BouncyCastle.OpenSsl.MiscPemGenerator(key.GetPublic()));
		}

		static string WritePem(Org.BouncyCastle.Utilities.IO.Pem.PemObjectGenerator generator) {
			StringWriter text = new StringWriter();
			Org.BouncyCastle.OpenSsl.PemWriter writer = new Org.BouncyCastle.OpenSsl.PemWriter(text);
			writer.WriteObject(generator);
			writer.Writer.Flush();
			return text.ToString().TrimEnd();
		}

		/// <summary>Orders store entries so that the end-entity certificates (those that issued none of the others) come last.</summary>
		internal static void SortLeavesLast(ObjectList entries) {
			ObjectList issuers = new ObjectList(), leaves = new ObjectList();
			foreach (CertificateEntry entry in entries) {
				string subject = PkcsStoreBase.GetSubject(entry.Certificate);
				bool issued = false;
				foreach (CertificateEntry other in entries)
					issued |= other != entry && FormatName(other.Certificate.Structure.Issuer) == subject;
				(issued ? issuers : leaves).Add(entry);
			}
			entries.Clear();
			entries.AddRange(issuers);
			entries.AddRange(leaves);
		}

		static readonly string[] UsageNames = { "digitalSignature", "nonRepudiation", "keyEncipherment", "dataEncipherment", "keyAgreement", "keyCertSign", "cRLSign", "encipherOnly", "decipherOnly" };
		/// <summary>The flag of each usage name: the KeyUsage bit string's first octet in bits 0-7, its second in 8-15.</summary>
		internal static readonly int[] UsageFlags = { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01, 0x8000 };

		/// <summary>The KeyUsage bits as one int (0x80 digitalSignature … 0x8000 decipherOnly); 0 without the extension.</summary>
		internal static int DecodeKeyUsage(byte[] value) {
			if (value == null || value.Length == 0)
				return 0;
			byte[] bits = Org.BouncyCastle.Asn1.DerBitString.GetInstance(Asn1Object.FromByteArray(value)).GetBytes();
			return (bits.Length > 0 ? bits[0] : 0) | (bits.Length > 1 ? bits[1] << 8 : 0);
		}

		/// <summary>The flags of usage names as KeyUsageToString writes them, comma or space separated.</summary>
		internal static int KeyUsageFromString(string names) {
			int flags = 0;
			foreach (string name in (names ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				for (int i = 0; i < UsageNames.Length; i++)
					if (PacketUtil.SameIgnoreCase(UsageNames[i], name))
						flags |= UsageFlags[i];
			return flags;
		}

		internal static string KeyUsageToString(int flags) {
			List<string> names = new List<string>();
			for (int i = 0; i < UsageNames.Length; i++)
				if ((flags & UsageFlags[i]) != 0)
					names.Add(UsageNames[i]);
			return string.Join(", ", names);
		}

		static readonly string[] NameKinds = { "otherName", "email", "DNS", "x400Address", "dirName", "ediPartyName", "URI", "IP", "RID" };

		/// <summary>The names of a SubjectAltName value: "DNS:host, IP:127.0.0.1, email:a@b, URI:…, dirName:…".</summary>
		internal static string DecodeSubjectAltNames(byte[] value) {
			List<string> names = new List<string>();
			foreach (GeneralName name in GeneralNames.GetInstance(Asn1Object.FromByteArray(value)).GetNames()) {
				string text;
				if (name.TagNo == 7) {
					byte[] address = Asn1OctetString.GetInstance(name.Name).GetOctets();
					text = address.Length == 4 || address.Length == 16 ? new System.Net.IPAddress(address).ToString() : PacketUtil.ToHex(address);
				} else if (name.TagNo == 4)
					text = FormatName(X509Name.GetInstance(name.Name));
				else if (name.Name is IAsn1String)
					text = ((IAsn1String)name.Name).GetString();
				else
					text = name.Name.ToString();
				names.Add(NameKinds[name.TagNo] + ":" + text);
			}
			return string.Join(", ", names);
		}

		/// <summary>A SubjectAltName from "DNS:host, IP:…, email:…, URI:…" (a name without a kind is a DNS name).</summary>
		internal static SubjectAltNameEncoder EncodeSubjectAltNames(string text) {
			List<GeneralName> names = new List<GeneralName>();
			foreach (string item in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
				string entry = item.Trim();
				int colon = entry.IndexOf(':');
				string kind = colon > 0 ? entry.Substring(0, colon).Trim() : "DNS", name = colon > 0 ? entry.Substring(colon + 1).Trim() : entry;
				int tag = Array.FindIndex(NameKinds, known => PacketUtil.SameIgnoreCase(known, kind));
				if (PacketUtil.SameIgnoreCase(kind, "IP Address"))
					tag = 7;
				if (tag < 0)
					throw new ErrorCodeException(202, "Unknown subject alternative name kind: " + kind);
				names.Add(new GeneralName(tag, name));
			}
			return new SubjectAltNameEncoder(new GeneralNames(names.ToArray()));
		}

		/// <summary>The purposes of an ExtendedKeyUsage value, as comma-separated OIDs ("" for none).</summary>
		internal static string DecodeExtendedKeyUsage(byte[] value) {
			if (value == null || value.Length == 0)
				return "";
			List<string> purposes = new List<string>();
			foreach (Asn1Encodable purpose in Asn1Sequence.GetInstance(Asn1Object.FromByteArray(value)))
				purposes.Add(DerObjectIdentifier.GetInstance(purpose).Id);
			return string.Join(",", purposes);
		}

		internal static byte[] EncodeExtendedKeyUsage(string text) {
			Asn1EncodableVector purposes = new Asn1EncodableVector();
			foreach (string oid in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				purposes.Add(new DerObjectIdentifier(oid.Trim()));
			return new DerSequence(purposes).GetEncoded(Asn1Encodable.Der);
		}

		/// <summary>Whether issuer's public key verifies certificate's signature (both DER, PEM or base64).</summary>
		internal static bool VerifySignature(byte[] certificate, byte[] issuer) {
			try {
				BcCertificate subject = new BcCertificate(X509Cert.Parse(ToDer(certificate)).Structure);
				subject.Verify(new BcCertificate(X509Cert.Parse(ToDer(issuer)).Structure).GetPublicKey());
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Asks the certificate's OCSP responder (url, or the one its AuthorityInfoAccess names) whether it is revoked.
		/// Only a "good" answer signed by the issuer, or by a responder certificate it signed for OCSP signing, passes.
		/// A revoked certificate is error 275; a failed check (also "unknown" or not mentioned) is error 276 when strict, else it passes.
		/// </summary>
		internal static void CheckOcsp(Certificate certificate, Certificate issuer, ObjectList chain, string url, bool strict) {
			try {
				BcCertificate subject = certificate.ToBouncyCastle(), signer = FindIssuer(certificate, issuer, chain).ToBouncyCastle();
				if (string.IsNullOrEmpty(url)) {
					AuthorityInformationAccess access = AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(certificate.GetExtension("1.3.6.1.5.5.7.1.1") ?? new DerSequence().GetEncoded()));
					foreach (AccessDescription description in access.GetAccessDescriptions())
						if (description.AccessMethod.Equals(AccessDescription.IdADOcsp) && description.AccessLocation.TagNo == 6)
							url = ((IAsn1String)description.AccessLocation.Name).GetString();
				}
				if (string.IsNullOrEmpty(url))
					throw new ErrorCodeException(276, "The certificate names no OCSP responder.");
				Org.BouncyCastle.Ocsp.CertificateID id = new Org.BouncyCastle.Ocsp.CertificateID(Org.BouncyCastle.Ocsp.CertificateID.HashSha1, signer, subject.SerialNumber);
				Org.BouncyCastle.Ocsp.OcspReqGenerator request = new Org.BouncyCastle.Ocsp.OcspReqGenerator();
				request.AddRequest(id);
				byte[] reply = Fetch(url, request.Generate().GetEncoded());
				Org.BouncyCastle.Ocsp.OcspResp response = new Org.BouncyCastle.Ocsp.OcspResp(reply);
				if (response.Status != 0)
					throw new ErrorCodeException(276, "OCSP responder error " + response.Status + ".");
				Org.BouncyCastle.Ocsp.BasicOcspResp basic = (Org.BouncyCastle.Ocsp.BasicOcspResp)response.GetResponseObject();
				Func<BcCertificate, bool> signedBy = key => { try { return basic.Verify(key.GetPublicKey()); } catch (Exception) { return false; } };
				if (!signedBy(signer) && !Array.Exists(basic.GetCerts(), carried => carried.GetExtendedKeyUsage()?.Contains(KeyPurposeID.id_kp_OCSPSigning) == true && VerifySignature(carried.GetEncoded(), signer.GetEncoded()) && signedBy(carried)))
					throw new ErrorCodeException(276, "The OCSP response is signed neither by the issuer nor by its OCSP responder.");
				bool good = false;
				foreach (Org.BouncyCastle.Ocsp.SingleResp single in basic.Responses)
					if (single.GetCertID().SerialNumber.Equals(subject.SerialNumber)) {
						if (single.GetCertStatus() is Org.BouncyCastle.Ocsp.RevokedStatus)
							throw new ErrorCodeException(275, "The certificate has been revoked (OCSP).");
						good = single.GetCertStatus() == Org.BouncyCastle.Ocsp.CertificateStatus.Good;
					}
				if (!good)
					throw new ErrorCodeException(276, "The OCSP response does not tell the certificate good.");
			} catch (ErrorCodeException ex) {
				if (ex.GetErrorCode() == 275 || strict)
					throw;
			} catch (Exception ex) {
				if (strict)
					throw new ErrorCodeException(ex, 276, "OCSP check failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Downloads the CRL (url, or the CRLDistributionPoints' first http URL), checks its signature by the issuer, that it is
		/// not past its next update and whether it lists the certificate. kind is not used by this check. Error 275 revoked; 276 failed, when strict.
		/// </summary>
		internal static void CheckCrl(Certificate certificate, int kind, Certificate issuer, ObjectList chain, string url, bool strict) {
			try {
				BcCertificate subject = certificate.ToBouncyCastle(), signer = FindIssuer(certificate, issuer, chain).ToBouncyCastle();
				if (string.IsNullOrEmpty(url)) {
					byte[] points = certificate.GetExtension("2.5.29.31");
					if (points != null)
						foreach (DistributionPoint point in CrlDistPoint.GetInstance(Asn1Object.FromByteArray(points)).GetDistributionPoints())
							if (point.DistributionPointName != null && point.DistributionPointName.Type == 0)
								foreach (GeneralName name in GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames())
									if (name.TagNo == 6 && string.IsNullOrEmpty(url))
										url = ((IAsn1String)name.Name).GetString();
				}
				if (string.IsNullOrEmpty(url))
					throw new ErrorCodeException(276, "The certificate names no CRL distribution point.");
				Org.BouncyCastle.X509.X509Crl crl = new Org.BouncyCastle.X509.X509CrlParser().ReadCrl(Fetch(url, null));
				crl.Verify(signer.GetPublicKey());
				if (crl.NextUpdate < DateTime.UtcNow)
					throw new ErrorCodeException(276, "The CRL is past its next update.");
				if (crl.IsRevoked(subject))
					throw new ErrorCodeException(275, "The certificate has been revoked (CRL).");
			} catch (ErrorCodeException ex) {
				if (ex.GetErrorCode() == 275 || strict)
					throw;
			} catch (Exception ex) {
				if (strict)
					throw new ErrorCodeException(ex, 276, "CRL check failed: " + ex.Message);
			}
		}

		/// <summary>The issuer of certificate: the given one when it signed it, else the chain member that did.</summary>
		static Certificate FindIssuer(Certificate certificate, Certificate issuer, ObjectList chain) {
			if (issuer != null && issuer != certificate && VerifySignature(certificate.GetRawData(), issuer.GetRawData()))
				return issuer;
			foreach (Certificate member in chain)
				if (member != certificate && VerifySignature(certificate.GetRawData(), member.GetRawData()))
					return member;
			throw new ErrorCodeException(276, "The issuer of the certificate is not known.");
		}

		/// <summary>GETs url, or POSTs body as an OCSP request.</summary>
		static byte[] Fetch(string url, byte[] body) {
			System.Net.WebClient client = new System.Net.WebClient();
			if (body == null)
				return client.DownloadData(url);
			client.Headers.Add("Content-Type", "application/ocsp-request");
			return client.UploadData(url, body);
		}

		static readonly string[] StoreTypes = { "User", "Machine", "PFXFile", "PFXBlob", "JKSFile", "JKSBlob", "PEMKeyFile", "PEMKeyBlob", "PublicKeyFile", "PublicKeyBlob", "SSHPublicKeyBlob", "P7BFile", "P7BBlob", "SSHPublicKeyFile", "PPKFile", "PPKBlob", "XMLFile", "XMLBlob", "JWKFile", "JWKBlob", "SecurityKey", "BCFKSFile", "BCFKSBlob", "PKCS11" };

		internal static string StoreTypeName(int storeType) {
			return storeType >= 0 && storeType < StoreTypes.Length ? StoreTypes[storeType] : storeType == 99 ? "Auto" : "Unknown (" + storeType + ")";
		}
	}

	/// <summary>An encoded SubjectAltName on its way into an extension.</summary>
	sealed class SubjectAltNameEncoder {
		readonly GeneralNames names;
		internal SubjectAltNameEncoder(GeneralNames names) {
			this.names = names;
		}
		internal byte[] Encode() {
			return names.GetEncoded(Asn1Encodable.Der);
		}
	}
}
