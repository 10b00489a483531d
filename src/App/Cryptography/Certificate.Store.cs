// Certificate's store side: a certificate picked from a store with its private key and chain, its fields,
// its extensions (set while editable), validity, and the JWK/PKCS#11 properties CertificateManager keeps on it.
using System;
using System.Collections;
using Org.BouncyCastle.Asn1.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace App.Cryptography {
	sealed partial class Certificate {
		X509Cert parsed;
		bool editable;
		string friendlyName = "";
		Certificate[] chain;
		readonly Hashtable properties = new Hashtable();
		/// <summary>Extensions set on this object (a null value removes one), ahead of the certificate's own.</summary>
		readonly ObjectList changedExtensions = new ObjectList();
		/// <summary>The private key the store held for this certificate, or null.</summary>
		internal AsymmetricKeyHandle PrivateKey;

		public Certificate() : this(ConnectionBase.EmptyBytes) {
		}

		/// <summary>
		/// The certificate of store (a file name or the data, by storeType as CertificateManager's store types) whose
		/// subject holds subject ("*" the end-entity one), with its private key and chain from the same store.
		/// </summary>
		public Certificate(int storeType, byte[] store, string password, string subject) : this(StoreSelection.Select(storeType, store, password, subject)) {
		}

		Certificate(StoreSelection selection) : this(selection.Encoded) {
			PrivateKey = selection.Key;
			// SslStream takes the key only with the certificate: an in-memory PKCS#12 (3DES), which Mono loads.
			if (PrivateKey != null && X509 != null) {
				Org.BouncyCastle.Pkcs.Pkcs12Store pfx = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
				pfx.SetKeyEntry("1", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(PrivateKey.Key), new[] { new Org.BouncyCastle.Pkcs.X509CertificateEntry(ToBouncyCastle()) });
				System.IO.MemoryStream output = new System.IO.MemoryStream();
				pfx.Save(output, new char[0], new Org.BouncyCastle.Security.SecureRandom());
				X509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(output.ToArray(), "");
			}
			friendlyName = selection.FriendlyName;
			chain = new Certificate[selection.Chain.Count + 1];
			chain[0] = this;
			for (int i = 0; i < selection.Chain.Count; i++)
				chain[i + 1] = new Certificate((byte[])selection.Chain[i]);
		}

		sealed class StoreSelection {
			internal byte[] Encoded;
			internal AsymmetricKeyHandle Key;
			internal string FriendlyName = "";
			internal readonly ObjectList Chain = new ObjectList();

			internal static StoreSelection Select(int storeType, byte[] store, string password, string subject) {
				if (storeType == 20 || storeType == 23) {
					Pkcs11Session session = new Pkcs11Session(null, new object());
					session.Open(PacketUtil.Utf8String(store), password);
					session.Close();
				}
				PkcsStoreBase keyStore = storeType == 2 || storeType == 3 ? new Pkcs12Store() : storeType == 11 || storeType == 12 ? new Pkcs7FileStore() : storeType == 0 || storeType == 1 ? new SystemCertStore() : new PkcsStoreBase();
				try {
					keyStore.Open(storeType, store, password);
					CertificateHandle found = keyStore.FindCertificate(subject, ConnectionBase.EmptyBytes);
					if (found == null)
						throw new ErrorCodeException(272, "Cannot find specified certificate.");
					StoreSelection selection = new StoreSelection();
					selection.Encoded = found.Certificate.GetEncoded();
					foreach (CertificateEntry entry in keyStore.Entries)
						if (entry.Certificate == found.Certificate) {
							selection.FriendlyName = entry.FriendlyName.Length > 0 ? entry.FriendlyName : keyStore.GetFriendlyName(entry.LocalKeyId);
							if (keyStore.HasPrivateKeyFor(entry.LocalKeyId))
								selection.Key = keyStore.GetPrivateKey(entry.LocalKeyId);
						}
					// The issuers found in the same store, leaf first.
					for (X509Cert current = found.Certificate; current != null;) {
						X509Cert next = null;
						foreach (CertificateEntry entry in keyStore.Entries)
							if (!selection.Chain.Contains(entry.Certificate.GetEncoded()) && entry.Certificate != found.Certificate && current.Structure.Issuer.Equivalent(entry.Certificate.Structure.Subject) && CertificateChecker.VerifySignature(current.GetEncoded(), entry.Certificate.GetEncoded()))
								next = entry.Certificate;
						if (next != null)
							selection.Chain.Add(next.GetEncoded());
						current = next;
					}
					return selection;
				} finally {
					keyStore.Close();
				}
			}
		}

		/// <summary>The parsed certificate, null when the bytes are no certificate.</summary>
		internal X509Cert GetX509Cert() {
			if (parsed == null && GetRawData().Length > 1)
				try {
					parsed = X509Cert.Parse(GetRawData());
				} catch (ErrorCodeException) {
				}
			return parsed;
		}

		internal BcCertificate ToBouncyCastle() {
			return new BcCertificate(GetX509Cert().Structure);
		}

		/// <summary>The DER encoding (the bytes given may be PEM or base64).</summary>
		public byte[] GetRawData() {
			return CertificateChecker.ToDer(GetEncoded());
		}

		/// <summary>The certificate as PEM.</summary>
		public byte[] GetCertData() {
			return GetRawData().Length == 0 ? ConnectionBase.EmptyBytes : PacketUtil.ToPem(GetRawData(), "CERTIFICATE");
		}

		public string GetSubject() {
			return GetX509Cert() == null ? "" : CertificateChecker.FormatName(parsed.Structure.Subject);
		}

		public string GetIssuer() {
			return GetX509Cert() == null ? "" : CertificateChecker.FormatName(parsed.Structure.Issuer);
		}

		public string GetSerialNumber() {
			return GetX509Cert() == null ? "" : PacketUtil.ToHex(parsed.Structure.SerialNumber.Value.ToByteArrayUnsigned()).ToUpperInvariant();
		}

		public string GetFriendlyName() {
			return friendlyName;
		}

		public string GetX509Algorithm() {
			return GetX509Cert() == null ? "" : parsed.Structure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id;
		}

		public string GetX509SignatureAlgorithm() {
			return GetX509Cert() == null ? "" : parsed.Structure.SignatureAlgorithm.Algorithm.Id;
		}

		/// <summary>The extension's value (extnValue octets), null when there is none.</summary>
		public byte[] GetExtension(string oid) {
			foreach (CertExtension extension in changedExtensions)
				if (extension.GetOid() == oid)
					return extension.GetValue();
			return GetX509Cert() == null ? null : CertificateChecker.ExtensionValue(parsed, oid);
		}

		/// <summary>All extensions, those set here replacing the certificate's own.</summary>
		public ObjectList GetExtensions() {
			ObjectList all = new ObjectList();
			X509Extensions own = GetX509Cert() == null ? null : parsed.Structure.TbsCertificate.Extensions;
			if (own != null)
				foreach (Org.BouncyCastle.Asn1.DerObjectIdentifier oid in own.GetExtensionOids()) {
					X509Extension extension = own.GetExtension(oid);
					all.Add(new CertExtension(oid.Id, extension.Value.GetOctets(), extension.IsCritical));
				}
			foreach (CertExtension changed in changedExtensions) {
				for (int i = all.Count - 1; i >= 0; i--)
					if (((CertExtension)all[i]).GetOid() == changed.GetOid())
						all.RemoveAt(i);
				if (changed.GetValue() != null)
					all.Add(changed);
			}
			return all;
		}

		/// <exception cref="ErrorCodeException">202 when the certificate is not editable.</exception>
		public void SetExtension(string oid, byte[] value) {
			if (!editable)
				throw new ErrorCodeException(202, "The certificate cannot be changed.");
			for (int i = changedExtensions.Count - 1; i >= 0; i--)
				if (((CertExtension)changedExtensions[i]).GetOid() == oid)
					changedExtensions.RemoveAt(i);
			changedExtensions.Add(new CertExtension(oid, value != null && value.Length > 0 ? value : null, false));
		}

		/// <summary>Key usage flags as DecodeKeyUsage gives them; 0 removes the extension.</summary>
		public void SetUsageFlags(int flags) {
			DerBitString bits = new DerBitString();
			bits.Value = PacketUtil.IntToBytes(flags, 2);
			SetExtension("2.5.29.15", flags == 0 ? null : bits.Encode());
		}

		/// <summary>Key usage by names as KeyUsageToString writes them, comma separated.</summary>
		public void SetUsage(string names) {
			SetUsageFlags(CertificateChecker.KeyUsageFromString(names));
		}

		public void SetSubjectAltNames(string names) {
			SetExtension("2.5.29.17", string.IsNullOrEmpty(names) ? null : CertificateChecker.EncodeSubjectAltNames(names).Encode());
		}

		public void SetExtendedKeyUsage(string purposes) {
			SetExtension("2.5.29.37", string.IsNullOrEmpty(purposes) ? null : CertificateChecker.EncodeExtendedKeyUsage(purposes));
		}

		public bool IsEditable() {
			return editable;
		}

		public void SetEditable(bool value) {
			editable = value;
		}

		/// <summary>Whether this object's extensions were changed since it was read, so its encoding no longer tells them.</summary>
		public bool IsGenerated() {
			return changedExtensions.Count > 0;
		}

		/// <summary>The chain from the store the certificate came from, leaf first; the certificate alone otherwise.</summary>
		public Certificate[] GetChain() {
			return chain ?? new[] { this };
		}

		/// <summary>0 when now is inside the validity period, 1 (not time valid) otherwise.</summary>
		public int GetValidityStatus() {
			if (GetX509Cert() == null)
				return 0;
			DateTime now = DateTime.UtcNow;
			return now < parsed.Structure.StartDate.ToDateTime() || now > parsed.Structure.EndDate.ToDateTime() ? 1 : 0;
		}

		public Hashtable GetProperties() {
			return properties;
		}
	}
}
