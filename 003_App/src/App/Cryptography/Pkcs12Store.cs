using System;
using System.Security.Cryptography;

namespace App.Cryptography
{
	/// <summary>
	/// Reads PKCS#12 stores: certificate bags go into bdl and key bags are kept in keyEntries,
	/// matched by local key id.
	/// </summary>
	internal sealed class Pkcs12Store : PkcsStoreBase
	{
		private string keyAlgorithmOid = "";

		private ObjectList keyEntries = new ObjectList();

		/// <summary>
		/// When true, a key lookup that finds no matching id returns the first key bag instead.
		/// </summary>
		public bool UseFirstKeyFallback = false;

		protected internal Pkcs12Store()
		{
		}

		protected internal Pkcs12Store(bool useFirstKey)
		{
			UseFirstKeyFallback = useFirstKey;
		}

		/// <param name="storeType">Type of the store; 2 means that the data holds a file name.</param>
		/// <param name="data">The data.</param>
		/// <param name="password">The password of the store.</param>
		/// <exception cref="QuicException">
		/// Cannot open certificate store: Invalid format or the specified password is not correct.
		/// </exception>
		public override void LoadPkcs12(int storeType, byte[] data, string password)
		{
			F = password;
			// The password, source bytes and store type are kept so that Save can write back to
			// the same file or buffer.
			s = PacketUtil.R(data);
			X = storeType;
			if (storeType == 2)
			{
				byte[] array = CertificateChecker.DL(PacketUtil.uY(data));
				// A missing or empty file leaves the store empty without raising an error.
				if (array == null || array.Length == 0)
				{
					return;
				}
				data = array;
			}
			else
			{
				if (data.Length == 0)
				{
					return;
				}
			}
			if (!PacketUtil.uu(data))
			{
				data = PacketUtil.g(1, data);
			}
			try
			{
				ParseAuthenticatedSafe(data);
			}
			catch (QuicException ex)
			{
				// Error 4001 marks a FIPS-mode algorithm refusal and is passed on as is instead of
				// being reported as a wrong password.
				if (ex.M() == 4001)
				{
					throw;
				}
				throw new QuicException(ex, "Cannot open certificate store: Invalid format or the specified password is not correct.");
			}
		}

		private void ParseAuthenticatedSafe(byte[] data)
		{
			AuthSafeReader reader = new AuthSafeReader();
			reader.L(data);
			SafeContentsList contents = new SafeContentsList();
			if (reader.f.g.x is DataContent)
			{
				contents.L(((DataContent)reader.f.g.x).C);
			}
			for (int i = 0; i < contents.w(); i++)
			{
				ContentInfoReader info = (ContentInfoReader)contents.L(i);
				if (info.g.x is DataContent)
				{
					ParseSafeContents(((DataContent)info.g.x).C);
				}
				else
				{
					if (info.g.x is EnvelopedDataContent)
					{
						EnvelopedDataContent encrypted = (EnvelopedDataContent)info.g.x;
						string algorithmOid = encrypted.o.bgp.i.C;
						Asn1Element parameters = encrypted.o.bgp.s;
						// Encrypted safe contents are decrypted with the store password, and their
						// bags are then parsed like plain ones.
						byte[] data2 = DecryptWithPasswordFallback(encrypted.o.p.C, algorithmOid, parameters);
						ParseSafeContents(data2);
					}
				}
			}
		}

		private void ParseSafeContents(byte[] data)
		{
			SafeBagList bags = new SafeBagList();
			bags.L(data);
			for (int i = 0; i < bags.w(); i++)
			{
				SafeBagItem bag = (SafeBagItem)bags.L(i);
				if (bag.p.x is X509CertBag)
				{
					X509CertBag certBag = (X509CertBag)bag.p.x;
					// Only X.509 certificate bags are loaded; other certificate types are skipped.
					if (certBag.w.C.Equals("1.2.840.113549.1.9.22.1"))
					{
						X509Cert certificate = new X509Cert();
						certificate.L(((OctetStringValue)certBag.bgj.x).C);
						CertificateEntry entry = new CertificateEntry();
						entry.LocalKeyId = GetBagAttribute(bag.w.c, "1.2.840.113549.1.9.21");
						entry.FriendlyName = GetBagAttribute(bag.w.c, "1.2.840.113549.1.9.20");
						entry.Certificate = certificate;
						bdl.Add(entry);
					}
				}
				else
				{
					if (bag.p.x is EncryptedKeyBag)
					{
						SafeBagEntry keyEntry = new SafeBagEntry();
						keyEntry.LocalKeyId = GetBagAttribute(bag.w.c, "1.2.840.113549.1.9.21");
						keyEntry.FriendlyName = GetBagAttribute(bag.w.c, "1.2.840.113549.1.9.20");
						keyEntry.EncryptedKeyBag = (EncryptedKeyBag)bag.p.x;
						keyEntries.Add(keyEntry);
					}
					else
					{
						if (bag.p.x is PlainKeyBag)
						{
							SafeBagEntry keyEntry2 = new SafeBagEntry();
							keyEntry2.LocalKeyId = GetBagAttribute(bag.w.c, "1.2.840.113549.1.9.21");
							keyEntry2.FriendlyName = GetBagAttribute(bag.w.c, "1.2.840.113549.1.9.20");
							keyEntry2.PlainKeyBag = (PlainKeyBag)bag.p.x;
							keyEntries.Add(keyEntry2);
						}
					}
				}
			}
		}

		private string GetBagAttribute(ObjectList attributes, string oid)
		{
			for (int i = 0; i < attributes.Count; i++)
			{
				Attribute attribute = (Attribute)attributes[i];
				if (attribute.w.C.Equals(oid))
				{
					Asn1Element value = attribute.bgb.L(0);
					byte[] c = value.C;
					// The local key id must be an OCTET STRING (tag 4) and the friendly name a
					// BMPString (tag 30); other tags give "".
					if (oid.Equals("1.2.840.113549.1.9.21") && value.agd == 4)
					{
						return "" + PacketUtil.x(c, 0, c.Length);
					}
					if (oid.Equals("1.2.840.113549.1.9.20") && value.agd == 30)
					{
						string text = PacketUtil.iV(c, "UTF-16BE");
						// Trailing NUL characters are removed from the decoded UTF-16BE name.
						while (text.Length > 0 && text[text.Length - 1] == '\0')
						{
							text = PacketUtil.CJ(text, 0, text.Length - 1);
						}
						return text;
					}
				}
			}
			return "";
		}

		public override string GetCertificateAlias(string subjectDN, byte[] derData)
		{
			CertificateEntry found = null;
			for (int i = 0; i < bdl.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)bdl[i];
				if (subjectDN.Equals("*"))
				{
					found = entry;
				}
				else
				{
					if (CertificateChecker.HX(PkcsStoreBase.N(entry.Certificate)).IndexOf(CertificateChecker.HX(subjectDN), StringComparison.Ordinal) > -1)
					{
						found = entry;
					}
				}
				if (PacketUtil.R(derData, this.D(entry.Certificate)))
				{
					found = entry;
				}
			}
			// No matching entry gives "".
			return found == null ? "" : PkcsStoreBase.J(found.Certificate);
		}

		private byte[] DecryptWithPasswordFallback(byte[] encrypted, string algorithmOid, Asn1Element parameters)
		{
			byte[] array = null;
			QuicException error = null;
			try
			{
				array = DecryptContent(encrypted, algorithmOid, parameters);
			}
			catch (QuicException ex)
			{
				error = ex;
			}
			// An empty password may have been encoded either as "" or as "\0". If decryption
			// fails or its result is not valid BER, the other form is tried, and the password is
			// restored afterwards.
			if ((F.Equals("") || F.Equals("\0")) && (array == null || !BerCodec.IsValid(array)))
			{
				string savedPassword = F;
				try
				{
					F = ((!F.Equals("")) ? "" : "\0");
					byte[] array2 = DecryptContent(encrypted, algorithmOid, parameters);
					if (BerCodec.IsValid(array2))
					{
						array = array2;
						error = null;
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					F = savedPassword;
				}
			}
			if (error != null)
			{
				throw error;
			}
			return array;
		}

		private byte[] DecryptContent(byte[] ebCont, string algID, Asn1Element ap)
		{
			if (algID.Equals("1.2.840.113549.1.5.13"))
			{
				BerCodec pbes2 = new BerCodec(ap.C);
				// Parses the PBES2 parameters: salt, iteration count, an optional key length
				// (INTEGER, tag 2) that is skipped, and the PRF. Then the cipher OID and IV are
				// read.
				BerCodec kdfParams = pbes2.ReadNestedAt(0).ReadNestedAt(1);
				byte[] salt = kdfParams.ReadValueBytes();
				int iterations = kdfParams.ReadInteger();
				if (kdfParams.PeekByte() == 2)
				{
					kdfParams.ReadInteger();
				}
				string prfName = kdfParams.ReadNestedReader().ReadOidString();
				BerCodec encryptionScheme = pbes2.ReadNestedAt(1);
				string cipherName = encryptionScheme.ReadOidString();
				byte[] iv = encryptionScheme.ReadValueBytes();
				if (prfName.Equals("1.2.840.113549.2.9"))
				{
					prfName = "hmacsha256";
				}
				else
				{
					throw new QuicException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + prfName);
				}
				if (cipherName.Equals("2.16.840.1.101.3.4.1.42"))
				{
					cipherName = "AES-256-CBC";
				}
				else
				{
					if (cipherName.Equals("2.16.840.1.101.3.4.1.2"))
					{
						cipherName = "AES-128-CBC";
					}
					else
					{
						if (cipherName.Equals("1.2.840.113549.3.7"))
						{
							cipherName = "DES-EDE3-CBC";
						}
						else
						{
							throw new QuicException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherName);
						}
					}
				}
				return CertificateChecker.y(ebCont, F, cipherName, salt, false, prfName, iterations, iv);
			}
			// PKCS#12 PBE OIDs map to a key size in bits; keyBits / 8 gives the key bytes, for
			// example 192 / 8 = 24 for 3DES. An unknown OID leaves 0.
			int keyBits = 0;
			if (algID.Equals("1.2.840.113549.1.12.1.1"))
			{
				keyBits = 128;
			}
			else
			{
				if (algID.Equals("1.2.840.113549.1.12.1.2"))
				{
					keyBits = 40;
				}
				else
				{
					if (algID.Equals("1.2.840.113549.1.12.1.3"))
					{
						keyBits = 192;
					}
					else
					{
						if (algID.Equals("1.2.840.113549.1.12.1.4"))
						{
							keyBits = 128;
						}
						else
						{
							if (algID.Equals("1.2.840.113549.1.12.1.5"))
							{
								keyBits = 128;
							}
							else
							{
								if (algID.Equals("1.2.840.113549.1.12.1.6"))
								{
									keyBits = 40;
								}
							}
						}
					}
				}
			}
			byte[] encodedParams = ap.K();
			Pkcs12PbeParams pbeParams = new Pkcs12PbeParams();
			pbeParams.L(encodedParams);
			KeyDerivator derivator = new KeyDerivator();
			derivator.S(pbeParams.w.C);
			derivator.x("SHA1");
			derivator.L(F);
			try
			{
				byte[] key = derivator.x(pbeParams.bgi.J, keyBits / 8);
				// An 8-byte IV is derived for the 8-byte-block ciphers; RC4 does not use it.
				byte[] array = derivator.C(pbeParams.bgi.J, 8);
				ICryptoTransform cryptoTransform = null;
				byte[] result;
				if (algID.Equals("1.2.840.113549.1.12.1.1") || algID.Equals("1.2.840.113549.1.12.1.2"))
				{
					if (ConnectionBase.ar)
					{
						throw new QuicException(4001, "Error decrypting. RC4 is not supported in FIPS compliance mode.");
					}
					result = Rc4Cipher.H(ebCont, key);
				}
				else
				{
					if (algID.Equals("1.2.840.113549.1.12.1.3") || algID.Equals("1.2.840.113549.1.12.1.4"))
					{
						SymmetricAlgorithm symmetricAlgorithm = CryptoHelpers.CreateSymmetricAlgorithm("3des");
						CryptoHelpers.SetPaddingMode(symmetricAlgorithm, PaddingMode.PKCS7);
						CryptoHelpers.SetCipherMode(symmetricAlgorithm, CipherMode.CBC);
						cryptoTransform = symmetricAlgorithm.CreateDecryptor(key, array);
						result = cryptoTransform.TransformFinalBlock(ebCont, 0, ebCont.Length);
					}
					else
					{
						if (algID.Equals("1.2.840.113549.1.12.1.5") || algID.Equals("1.2.840.113549.1.12.1.6"))
						{
							if (ConnectionBase.ar)
							{
								throw new QuicException(4001, "Error decrypting. RC2 is not supported in FIPS compliance mode.");
							}
							SymmetricAlgorithm symmetricAlgorithm2 = CryptoHelpers.CreateSymmetricAlgorithm("rc2");
							CryptoHelpers.SetPaddingMode(symmetricAlgorithm2, PaddingMode.PKCS7);
							CryptoHelpers.SetCipherMode(symmetricAlgorithm2, CipherMode.CBC);
							CryptoHelpers.SetKeySize(symmetricAlgorithm2, keyBits);
							cryptoTransform = symmetricAlgorithm2.CreateDecryptor(key, array);
							result = cryptoTransform.TransformFinalBlock(ebCont, 0, ebCont.Length);
						}
						else
						{
							// For an unknown PBE OID the shared value ConnectionBase.ak is
							// returned instead of decrypted data.
							result = ConnectionBase.ak;
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				if (ex is QuicException && ((QuicException)ex).M() == 4001)
				{
					throw (QuicException)ex;
				}
				// Any other failure, such as a padding error, is reported as a wrong password.
				throw new QuicException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		/// <exception cref="QuicException">Method not supported.</exception>
		/// <param name="storeType">Type of the store.</param>
		public override void RejectUnsupported(string storeType)
		{
			throw new QuicException(702, "Not implemented.");
		}

		/// <summary>
		/// Returns "" for key types other than RSA, DSA, EC, Ed25519 and Ed448.
		/// </summary>
		public override string GetPrivateKeyPem(string certId)
		{
			SafeBagEntry entry = FindKeyEntry(certId);
			if (entry == null)
			{
				throw new QuicException(289, "Unable to parse private key");
			}
			try
			{
				byte[] data = BuildPrivateKeyInfo(entry.EncryptedKeyBag, entry.PlainKeyBag);
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") || keyAlgorithmOid.Equals("1.2.840.10040.4.1") || keyAlgorithmOid.Equals("1.2.840.10045.2.1") || keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return PacketUtil.ua(PacketUtil.M(data, "PRIVATE KEY"));
				}
				return "";
			}
			catch (Exception)
			{
				throw new QuicException(289, "Unable to parse private key");
			}
		}

		private byte[] BuildPrivateKeyInfo(EncryptedKeyBag keyBag, PlainKeyBag plainKeyBag)
		{
			byte[] data = (plainKeyBag != null) ? plainKeyBag.K() : null;
			if (keyBag != null)
			{
				string algorithmOid = keyBag.w.i.C;
				Asn1Element parameters = keyBag.w.s;
				data = DecryptWithPasswordFallback(keyBag.bgh.C, algorithmOid, parameters);
			}
			PrivateKeyInfo keyInfo = new PrivateKeyInfo();
			keyInfo.L(data);
			// Sets keyAlgorithmOid, which GetPrivateKeyPem reads right after this call returns.
			keyAlgorithmOid = keyInfo.bgc.i.C;
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
			{
				byte[] keyData = PacketUtil.R(keyInfo.bgd.C);
				keyInfo = new PrivateKeyInfo();
				keyInfo.w.J = 0;
				keyInfo.bgc.i.C = keyAlgorithmOid;
				keyInfo.bgd.C = keyData;
				return PacketUtil.R(keyInfo.K());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
			{
				byte[] keyData = PacketUtil.R(keyInfo.bgd.C);
				PrivateKeyInfo dsaInfo = new PrivateKeyInfo();
				dsaInfo.w.J = 0;
				dsaInfo.bgc = keyInfo.bgc;
				dsaInfo.bgd.C = keyData;
				return PacketUtil.R(dsaInfo.K());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
			{
				byte[] keyData = PacketUtil.R(keyInfo.bgd.C);
				PrivateKeyInfo ecInfo = new PrivateKeyInfo();
				ecInfo.w.J = 0;
				ecInfo.bgc = keyInfo.bgc;
				ecInfo.bgd.C = keyData;
				return PacketUtil.R(ecInfo.K());
			}
			if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
			{
				byte[] keyData = PacketUtil.R(keyInfo.bgd.C);
				PrivateKeyInfo edInfo = new PrivateKeyInfo();
				// Ed25519/Ed448 keys use PrivateKeyInfo version 1 together with the public key. If
				// the key has no public key, one is derived from the private key and written with
				// tag 129.
				edInfo.w.J = 1;
				edInfo.bgc = keyInfo.bgc;
				edInfo.bgd.C = keyData;
				if (keyInfo.bgf == null || keyInfo.bgf.Length == 0)
				{
					EccKey eccKey = new EccKey();
					eccKey.S(keyInfo.bgc.i.C);
					BerCodec privateKey = new BerCodec(keyData);
					eccKey.tv = privateKey.ReadValueBytes();
					eccKey.t();
					BerCodec publicKey = new BerCodec();
					publicKey.WriteBytes(eccKey.tu, 129);
					keyInfo.bgf = publicKey.GetEncoded();
				}
				edInfo.bgf = keyInfo.bgf;
				return PacketUtil.R(edInfo.K());
			}
			// Returns null for any other key algorithm.
			return null;
		}

		public override bool HasPrivateKeyFor(string certId)
		{
			SafeBagEntry entry = FindKeyEntry(certId);
			return entry != null;
		}

		public override string GetFriendlyName(string id)
		{
			SafeBagEntry entry = FindKeyEntry(id);
			string result;
			if (entry != null)
			{
				result = entry.FriendlyName;
			}
			else
			{
				result = "";
			}
			return result;
		}

		/// <summary>
		/// Identifies the first key bag's algorithm: 1 RSA, 2 DSA, 3 EC, 4 Ed25519/Ed448, and -1
		/// when unknown or when there are no keys.
		/// </summary>
		public override int GetKeyAlgorithmIndex()
		{
			if (keyEntries.Count > 0)
			{
				EncryptedKeyBag keyBag = ((SafeBagEntry)keyEntries[0]).EncryptedKeyBag;
				byte[] data = null;
				// An unencrypted key bag is already a parsed PrivateKeyInfo.
				PrivateKeyInfo keyInfo = ((SafeBagEntry)keyEntries[0]).PlainKeyBag;
				if (keyBag != null)
				{
					string algorithmOid = keyBag.w.i.C;
					Asn1Element parameters = keyBag.w.s;
					data = DecryptWithPasswordFallback(keyBag.bgh.C, algorithmOid, parameters);
					keyInfo = new PrivateKeyInfo();
					keyInfo.L(data);
				}
				keyAlgorithmOid = keyInfo.bgc.i.C;
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					return 1;
				}
				if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
				{
					return 2;
				}
				if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
				{
					return 3;
				}
				if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return 4;
				}
			}
			return -1;
		}

		public override AsymmetricKeyHandle GetPrivateKey(string certId)
		{
			SafeBagEntry entry = FindKeyEntry(certId);
			if (entry == null)
			{
				throw new QuicException(289, "Unable to parse private key");
			}
			AsymmetricKeyHandle result;
			try
			{
				byte[] array = null;
				PrivateKeyInfo keyInfo = null;
				if (entry.EncryptedKeyBag != null)
				{
					string algorithmOid = entry.EncryptedKeyBag.w.i.C;
					Asn1Element parameters = entry.EncryptedKeyBag.w.s;
					array = DecryptWithPasswordFallback(entry.EncryptedKeyBag.bgh.C, algorithmOid, parameters);
				}
				else
				{
					if (entry.PlainKeyBag != null)
					{
						keyInfo = entry.PlainKeyBag;
						array = keyInfo.K();
					}
				}
				if (keyInfo == null)
				{
					keyInfo = new PrivateKeyInfo();
					keyInfo.L(array);
				}
				keyAlgorithmOid = keyInfo.bgc.i.C;
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					RsaKeyFields rsaFields = new RsaKeyFields();
					rsaFields.L(keyInfo.bgd.C);
					BigNumber modulus = new BigNumber(1, rsaFields.bhk.C);
					BigNumber publicExponent = new BigNumber(1, rsaFields.bhl.C);
					BigNumber privateExponent = new BigNumber(1, rsaFields.D.C);
					BigNumber prime1 = new BigNumber(1, rsaFields.J.C);
					BigNumber prime2 = new BigNumber(1, rsaFields.Prime2.C);
					BigNumber exponent1 = new BigNumber(1, rsaFields.r.C);
					BigNumber exponent2 = new BigNumber(1, rsaFields.F.C);
					BigNumber coefficient = new BigNumber(1, rsaFields.B.C);
					AsymmetricKeyParams keyParams = new RsaPrivateParams(modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);
					AsymmetricKeyFactory factory = CertificateChecker.Hn("RSA");
					result = factory.mk(keyParams);
				}
				else
				{
					if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
					{
						DsaKeyParams dsaParams = new DsaKeyParams();
						dsaParams.L(keyInfo.bgc.s.K());
						DsaPrivateKey dsaKey = new DsaPrivateKey();
						dsaKey.L(keyInfo.bgd.C);
						BigNumber x = new BigNumber(1, dsaKey.C);
						BigNumber p = new BigNumber(1, dsaParams.w.C);
						BigNumber q = new BigNumber(1, dsaParams.bhq.C);
						BigNumber g = new BigNumber(1, dsaParams.D.C);
						AsymmetricKeyParams keyParams2 = new DsaPrivateParams(x, p, q, g);
						AsymmetricKeyFactory factory2 = CertificateChecker.Hn("DSA");
						result = factory2.mk(keyParams2);
					}
					else
					{
						if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
						{
							EcPrivateKey ekeyParser = new EcPrivateKey();
							// EC and EdDSA keys are parsed from the PKCS#8 bytes, decrypted or
							// those of the plain key bag.
							CertificateChecker.B(ekeyParser, 3, array);
							result = CertificateChecker.Hr(ekeyParser, base.n).O();
						}
						else
						{
							if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
							{
								EcPrivateKey ekeyParser2 = new EcPrivateKey();
								CertificateChecker.B(ekeyParser2, 4, array);
								result = CertificateChecker.Hr(ekeyParser2, base.n).O();
							}
							else
							{
								result = null;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				throw new QuicException(289, "Unable to parse private key");
			}
			return result;
		}

	    /// <param name="store">The store to set.</param>
	    public override void ExportCertificates(CertificateManager store)
		{
			for (int i = 0; i < bdl.Count; i++)
			{
				X509Cert certificate = ((CertificateEntry)bdl[i]).Certificate;
				// A certificate is flagged as having a key when a key bag with its local key id
				// exists, or through the first-key fallback.
				store.LogCertificateDetails(PacketUtil.M(this.D(certificate), "CERTIFICATE"), PkcsStoreBase.N(certificate), U(certificate), base.O(certificate), HasPrivateKeyFor(((CertificateEntry)bdl[i]).LocalKeyId));
			}
		}

		public override CertificateHandle FindCertificate(string subjectDN, byte[] derData)
		{
			CertificateEntry found = null;
			// bdl is passed to CertificateChecker.Dn before matching; the last matching entry
			// wins, and a DER match overrides a name match.
			CertificateChecker.Dn(bdl);
			for (int i = 0; i < bdl.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)bdl[i];
				if (subjectDN.Equals("*"))
				{
					found = entry;
				}
				else
				{
					if (PkcsStoreBase.N(entry.Certificate).IndexOf(subjectDN, StringComparison.Ordinal) > -1)
					{
						found = entry;
					}
				}
				if (PacketUtil.R(derData, this.D(entry.Certificate)))
				{
					found = entry;
				}
			}
			if (found == null)
			{
				return null;
			}
			return wH(found.Certificate);
		}

		private SafeBagEntry FindKeyEntry(string id)
		{
			for (int i = 0; i < keyEntries.Count; i++)
			{
				SafeBagEntry entry = (SafeBagEntry)keyEntries[i];
				if (entry.LocalKeyId.Equals(id))
				{
					return entry;
				}
			}
			if (UseFirstKeyFallback && keyEntries.Count > 0)
			{
				return (SafeBagEntry)keyEntries[0];
			}
			return null;
		}

	    /// <exception cref="QuicException">if the store cannot be written</exception>
	    public override void Save(string certs, int certsAlg, int certsIter, int macIter, Certificate keyParams, CertificateInfo certInfo, ObjectList extKeys, string key, int lkID, string lkScheme, string lkResp)
	    {
	        try
	        {
	            byte[] r = CertificateChecker.H(certs, certsAlg, this.F, certsIter, macIter, keyParams, certInfo, extKeys, lkID, lkScheme, lkResp);
	            // Store type 2 writes back to the file the store was loaded from; any other type
	            // replaces the kept byte buffer.
	            switch (this.X)
	            {
	                case 2:
	                    FileWriter writer = new FileWriter(PacketUtil.uY(this.s));
	                    writer.mW(r);
	                    writer.Au();
	                    break;
	                default:
	                    this.s = PacketUtil.R(r);
	                    break;
	            }
	        }
	        catch (Exception ex)
	        {
	            throw new QuicException(291, QuicException.L(ex));
	        }
	    }
	}
}
