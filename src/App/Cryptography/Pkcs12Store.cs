/*
 * Loads a PKCS#12 store into memory, gives out its certificates and private keys, and writes a
 * rebuilt store back. LoadPkcs12 reads the bytes or the named file. ParseAuthenticatedSafe walks
 * the plain and password-encrypted safe contents, and ParseSafeContents fills Entries with
 * certificates and keyEntries with key bags. Keys stay encrypted until a caller asks for one.
 * FindKeyEntry then pairs a local key id with a key bag, and DecryptWithPasswordFallback decrypts
 * it. Password, SourceData and StoreType are set at load time and reused by every later decryption
 * and by Save.
 */
using System;
using System.Security.Cryptography;

namespace App.Cryptography
{
	/// <summary>
	/// Reads PKCS#12 stores: certificate bags go into Entries and key bags are kept in keyEntries,
	/// matched by local key id.
	/// </summary>
	internal sealed class Pkcs12Store : PkcsStoreBase
	{
		/// <summary>
		/// OID of the private key parsed most recently. BuildPrivateKeyInfo, GetKeyAlgorithmIndex
		/// and GetPrivateKey set it as a side effect, and GetPrivateKeyPem reads it right after
		/// BuildPrivateKeyInfo has set it.
		/// </summary>
		private string keyAlgorithmOid = "";

		/// <summary>
		/// Key bags in parse order, each a SafeBagEntry holding either an encrypted or a plain key.
		/// FindKeyEntry searches this list.
		/// </summary>
		private ObjectList keyEntries = new ObjectList();

		/// <summary>
		/// When true, FindKeyEntry returns the first key bag for an id that matches none.
		/// HasPrivateKeyFor, GetFriendlyName and the key getters then succeed for any id as soon as
		/// one key exists.
		/// </summary>
		public bool UseFirstKeyFallback = false;

		protected internal Pkcs12Store()
		{
		}

		/// <summary>
		/// Same as the empty constructor but sets the first-key fallback.
		/// </summary>
		protected internal Pkcs12Store(bool useFirstKey)
		{
			UseFirstKeyFallback = useFirstKey;
		}

		/// <param name="storeType">Type of the store; 2 means that the data holds a file name.</param>
		/// <param name="data">The data.</param>
		/// <param name="password">The password of the store.</param>
		/// <exception cref="ErrorCodeException">
		/// Cannot open certificate store: Invalid format or the specified password is not correct.
		/// </exception>
		public override void LoadPkcs12(int storeType, byte[] data, string password)
		{
			// Password and a copy of the input are kept before parsing. For a file store,
			// SourceData keeps the file name bytes, which Save later uses as the path to write.
			Password = password;
			SourceData = PacketUtil.CopyBytes(data);
			StoreType = storeType;
			if (storeType == 2)
			{
				// A missing or empty file leaves the store empty without an error, just as empty
				// data does below.
				byte[] fileData = CertificateChecker.ReadFileIfExists(PacketUtil.Utf8String(data));
				if (fileData == null || fileData.Length == 0)
				{
					return;
				}
				data = fileData;
			}
			else
			{
				if (data.Length == 0)
				{
					return;
				}
			}
			// Input that is not a DER SEQUENCE is passed through PacketUtil.DecodeBytes with mode
			// 1, and that result is parsed instead.
			if (!PacketUtil.IsDerSequence(data))
			{
				data = PacketUtil.DecodeBytes(1, data);
			}
			try
			{
				ParseAuthenticatedSafe(data);
			}
			catch (ErrorCodeException ex)
			{
				// Error 4001, the code used by the FIPS refusals in DecryptContent, reaches the
				// caller unchanged. Any other failure is reported as a bad format or a wrong
				// password.
				if (ex.GetErrorCode() == 4001)
				{
					throw;
				}
				throw new ErrorCodeException(ex, "Cannot open certificate store: Invalid format or the specified password is not correct.");
			}
		}

		private void ParseAuthenticatedSafe(byte[] data)
		{
			AuthSafeReader reader = new AuthSafeReader();
			reader.Decode(data);
			SafeContentsList contents = new SafeContentsList();
			// Only an outer content of plain data is read. Any other outer type leaves contents
			// empty, so the store stays empty.
			if (reader.AuthSafe.Content.Value is DataContent)
			{
				contents.Decode(((DataContent)reader.AuthSafe.Content.Value).Octets);
			}
			for (int i = 0; i < contents.GetCount(); i++)
			{
				ContentInfoReader info = (ContentInfoReader)contents.ItemAt(i);
				// Each inner content is either plain or password-encrypted safe contents, and both
				// end in ParseSafeContents. Other content types are skipped.
				if (info.Content.Value is DataContent)
				{
					ParseSafeContents(((DataContent)info.Content.Value).Octets);
				}
				else
				{
					if (info.Content.Value is EncryptedDataContent)
					{
						EncryptedDataContent encrypted = (EncryptedDataContent)info.Content.Value;
						string algorithmOid = encrypted.EncryptedContentInfo.Algorithm.Oid.Value;
						Asn1Element parameters = encrypted.EncryptedContentInfo.Algorithm.Parameters;
						// Encrypted safe contents use the store password, including the retry of
						// an empty password in its other form.
						byte[] decrypted = DecryptWithPasswordFallback(encrypted.EncryptedContentInfo.EncryptedContent.Value, algorithmOid, parameters);
						ParseSafeContents(decrypted);
					}
				}
			}
		}

		private void ParseSafeContents(byte[] data)
		{
			SafeBagList bags = new SafeBagList();
			bags.Decode(data);
			for (int i = 0; i < bags.GetCount(); i++)
			{
				SafeBagItem bag = (SafeBagItem)bags.ItemAt(i);
				// Only certificate bags of the PKCS#9 x509Certificate type are loaded. The local
				// key id and friendly name are copied so the certificate can later be paired with
				// its key.
				if (bag.BagValue.Value is X509CertBag)
				{
					X509CertBag certBag = (X509CertBag)bag.BagValue.Value;
					if (certBag.CertId.Value.Equals("1.2.840.113549.1.9.22.1"))
					{
						X509Cert certificate = new X509Cert();
						certificate.Decode(((OctetStringValue)certBag.CertValue.Value).Value);
						CertificateEntry entry = new CertificateEntry();
						entry.LocalKeyId = GetBagAttribute(bag.Attributes.Items, "1.2.840.113549.1.9.21");
						entry.FriendlyName = GetBagAttribute(bag.Attributes.Items, "1.2.840.113549.1.9.20");
						entry.Certificate = certificate;
						Entries.Add(entry);
					}
				}
				else
				{
					// Shrouded key bags are kept encrypted, and decryption waits until a key is
					// requested. Plain key bags are kept as parsed. Other bag types are ignored.
					if (bag.BagValue.Value is EncryptedKeyBag)
					{
						SafeBagEntry keyEntry = new SafeBagEntry();
						keyEntry.LocalKeyId = GetBagAttribute(bag.Attributes.Items, "1.2.840.113549.1.9.21");
						keyEntry.FriendlyName = GetBagAttribute(bag.Attributes.Items, "1.2.840.113549.1.9.20");
						keyEntry.EncryptedKeyBag = (EncryptedKeyBag)bag.BagValue.Value;
						keyEntries.Add(keyEntry);
					}
					else
					{
						if (bag.BagValue.Value is PlainKeyBag)
						{
							SafeBagEntry plainKeyEntry = new SafeBagEntry();
							plainKeyEntry.LocalKeyId = GetBagAttribute(bag.Attributes.Items, "1.2.840.113549.1.9.21");
							plainKeyEntry.FriendlyName = GetBagAttribute(bag.Attributes.Items, "1.2.840.113549.1.9.20");
							plainKeyEntry.PlainKeyBag = (PlainKeyBag)bag.BagValue.Value;
							keyEntries.Add(plainKeyEntry);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the first value of the first attribute with the given OID, converted by type:
		/// localKeyId becomes hex text when it is an OCTET STRING (tag 4), and friendlyName becomes
		/// text when it is a BMPString (tag 30). An attribute with another tag is passed over and
		/// the scan goes on. No match gives "".
		/// </summary>
		private string GetBagAttribute(ObjectList attributes, string oid)
		{
			for (int i = 0; i < attributes.Count; i++)
			{
				Attribute attribute = (Attribute)attributes[i];
				if (attribute.Type.Value.Equals(oid))
				{
					Asn1Element value = attribute.Values.ValueAt(0);
					byte[] content = value.Content;
					if (oid.Equals("1.2.840.113549.1.9.21") && value.Tag == 4)
					{
						return "" + PacketUtil.ToHex(content, 0, content.Length);
					}
					if (oid.Equals("1.2.840.113549.1.9.20") && value.Tag == 30)
					{
						// BMPString is big-endian UTF-16, and trailing NUL characters are
						// stripped. For example, the bytes 00 41 00 42 00 00 decode to "AB" plus a
						// NUL, which becomes "AB".
						string text = PacketUtil.DecodeString(content, "UTF-16BE");
						while (text.Length > 0 && text[text.Length - 1] == '\0')
						{
							text = PacketUtil.SubstringRange(text, 0, text.Length - 1);
						}
						return text;
					}
				}
			}
			return "";
		}

		/// <summary>
		/// Scans every entry and keeps the last match. "*" matches each entry; otherwise the
		/// normalized subject must contain the normalized subjectDN. An entry whose encoding equals
		/// derData is chosen whatever its name.
		/// </summary>
		public override string GetCertificateAlias(string subjectDN, byte[] derData)
		{
			CertificateEntry found = null;
			for (int i = 0; i < Entries.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)Entries[i];
				if (subjectDN.Equals("*"))
				{
					found = entry;
				}
				else
				{
					if (CertificateChecker.NormalizeName(PkcsStoreBase.GetSubject(entry.Certificate)).IndexOf(CertificateChecker.NormalizeName(subjectDN), StringComparison.Ordinal) > -1)
					{
						found = entry;
					}
				}
				if (PacketUtil.BytesEqual(derData, this.GetEncoded(entry.Certificate)))
				{
					found = entry;
				}
			}
			// No matching entry gives "".
			return found == null ? "" : PkcsStoreBase.GetAlias(found.Certificate);
		}

		/// <summary>
		/// Decrypts with Password but holds any error instead of throwing at once, so that an empty
		/// password can be retried in its other form before the error is raised.
		/// </summary>
		private byte[] DecryptWithPasswordFallback(byte[] encrypted, string algorithmOid, Asn1Element parameters)
		{
			byte[] decrypted = null;
			ErrorCodeException error = null;
			try
			{
				decrypted = DecryptContent(encrypted, algorithmOid, parameters);
			}
			catch (ErrorCodeException ex)
			{
				error = ex;
			}
			// An empty password may have been encoded either as "" or as "\0". If decryption
			// fails or its result is not valid BER, the other form is tried, and the password is
			// restored afterwards.
			if ((Password.Equals("") || Password.Equals("\0")) && (decrypted == null || !BerCodec.IsValid(decrypted)))
			{
				string savedPassword = Password;
				try
				{
					Password = ((!Password.Equals("")) ? "" : "\0");
					byte[] retried = DecryptContent(encrypted, algorithmOid, parameters);
					if (BerCodec.IsValid(retried))
					{
						decrypted = retried;
						error = null;
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					Password = savedPassword;
				}
			}
			// The retry clears the error only when it yields valid BER. Otherwise the caller gets
			// the first attempt's error or result.
			if (error != null)
			{
				throw error;
			}
			return decrypted;
		}

		/// <summary>
		/// Decrypts with Password according to algorithmOid. PBES2 reads its own PBKDF2 and cipher
		/// parameters. The PKCS#12 PBE OIDs derive key and IV through KeyDerivator with SHA-1, the
		/// salt and the iteration count.
		/// </summary>
		private byte[] DecryptContent(byte[] encrypted, string algorithmOid, Asn1Element parameters)
		{
			if (algorithmOid.Equals("1.2.840.113549.1.5.13"))
			{
				BerCodec pbes2 = new BerCodec(parameters.Content);
				// PBES2 parameters hold the key derivation identifier and then the encryption
				// scheme. The nested reads reach the PBKDF2 parameters in order: salt, iteration
				// count, an optional key length, and the PRF identifier.
				BerCodec kdfParams = pbes2.ReadNestedAt(0).ReadNestedAt(1);
				byte[] salt = kdfParams.ReadValueBytes();
				int iterations = kdfParams.ReadInteger();
				// A next tag byte of 2 (INTEGER) is the optional key length. It is read only to
				// step past it and is not passed on.
				if (kdfParams.PeekByte() == 2)
				{
					kdfParams.ReadInteger();
				}
				string prfName = kdfParams.ReadNestedReader().ReadOidString();
				BerCodec encryptionScheme = pbes2.ReadNestedAt(1);
				string cipherName = encryptionScheme.ReadOidString();
				byte[] iv = encryptionScheme.ReadValueBytes();
				// Only HMAC-SHA256 is accepted as the PRF; any other PRF OID fails with 271.
				if (prfName.Equals("1.2.840.113549.2.9"))
				{
					prfName = "hmacsha256";
				}
				else
				{
					throw new ErrorCodeException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + prfName);
				}
				// The cipher OIDs map to names for Pbes2Crypt, and any other cipher fails with
				// 271. The IV is the scheme's OCTET STRING parameter read above.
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
							throw new ErrorCodeException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherName);
						}
					}
				}
				return CertificateChecker.Pbes2Crypt(encrypted, Password, cipherName, salt, false, prfName, iterations, iv);
			}
			// Key length for each PKCS#12 PBE OID: RC4 128 and 40, three-key 3DES 192, two-key
			// 3DES 128, RC2 128 and 40. An unknown OID keeps 0.
			int keyBits = 0;
			if (algorithmOid.Equals("1.2.840.113549.1.12.1.1"))
			{
				keyBits = 128;
			}
			else
			{
				if (algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
				{
					keyBits = 40;
				}
				else
				{
					if (algorithmOid.Equals("1.2.840.113549.1.12.1.3"))
					{
						keyBits = 192;
					}
					else
					{
						if (algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
						{
							keyBits = 128;
						}
						else
						{
							if (algorithmOid.Equals("1.2.840.113549.1.12.1.5"))
							{
								keyBits = 128;
							}
							else
							{
								if (algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
								{
									keyBits = 40;
								}
							}
						}
					}
				}
			}
			// The PBE parameters give the salt and the iteration count used for both the key and
			// the IV.
			byte[] encodedParams = parameters.GetEncoding();
			Pkcs12PbeParams pbeParams = new Pkcs12PbeParams();
			pbeParams.Decode(encodedParams);
			KeyDerivator derivator = new KeyDerivator();
			derivator.SetSalt(pbeParams.Salt.Value);
			derivator.SetHashName("SHA1");
			derivator.SetPassword(Password);
			try
			{
				// The key is keyBits / 8 bytes and the IV is always 8 bytes, the 3DES and RC2
				// block size. For example, 1.2.840.113549.1.12.1.3 derives a 24-byte key and
				// 1.2.840.113549.1.12.1.4 a 16-byte key.
				byte[] key = derivator.DeriveKey(pbeParams.Iterations.Value, keyBits / 8);
				byte[] derivedIv = derivator.DeriveIv(pbeParams.Iterations.Value, 8);
				ICryptoTransform cryptoTransform = null;
				byte[] result;
				// RC4 is a stream cipher, so the derived IV goes unused.
				if (algorithmOid.Equals("1.2.840.113549.1.12.1.1") || algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
				{
					// The FIPS refusal uses 4001 so that the catch below and LoadPkcs12 pass it on
					// unchanged instead of reporting a wrong password.
					if (ConnectionBase.FipsMode)
					{
						throw new ErrorCodeException(4001, "Error decrypting. RC4 is not supported in FIPS compliance mode.");
					}
					result = Rc4Cipher.Decrypt(encrypted, key);
				}
				else
				{
					if (algorithmOid.Equals("1.2.840.113549.1.12.1.3") || algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
					{
						SymmetricAlgorithm tripleDes = CryptoHelpers.CreateSymmetricAlgorithm("3des");
						// A wrong password normally fails the PKCS7 padding check in
						// TransformFinalBlock, which the catch turns into error 271.
						CryptoHelpers.SetPaddingMode(tripleDes, PaddingMode.PKCS7);
						CryptoHelpers.SetCipherMode(tripleDes, CipherMode.CBC);
						cryptoTransform = tripleDes.CreateDecryptor(key, derivedIv);
						result = cryptoTransform.TransformFinalBlock(encrypted, 0, encrypted.Length);
					}
					else
					{
						if (algorithmOid.Equals("1.2.840.113549.1.12.1.5") || algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
						{
							if (ConnectionBase.FipsMode)
							{
								throw new ErrorCodeException(4001, "Error decrypting. RC2 is not supported in FIPS compliance mode.");
							}
							SymmetricAlgorithm rc2 = CryptoHelpers.CreateSymmetricAlgorithm("rc2");
							CryptoHelpers.SetPaddingMode(rc2, PaddingMode.PKCS7);
							CryptoHelpers.SetCipherMode(rc2, CipherMode.CBC);
							// The RC2 key size follows keyBits, so the 40-bit variant gets a
							// 5-byte key and a 40-bit key size.
							CryptoHelpers.SetKeySize(rc2, keyBits);
							cryptoTransform = rc2.CreateDecryptor(key, derivedIv);
							result = cryptoTransform.TransformFinalBlock(encrypted, 0, encrypted.Length);
						}
						else
						{
							// For an unknown PBE OID the shared value ConnectionBase.EmptyBytes is
							// returned instead of decrypted data.
							result = ConnectionBase.EmptyBytes;
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				// Only the 4001 FIPS errors keep their code. Every other failure, from key
				// derivation or the cipher, is reported as a wrong password.
				if (ex is ErrorCodeException && ((ErrorCodeException)ex).GetErrorCode() == 4001)
				{
					throw (ErrorCodeException)ex;
				}
				throw new ErrorCodeException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		/// <exception cref="ErrorCodeException">Method not supported.</exception>
		/// <param name="storeType">Type of the store.</param>
		public override void RejectUnsupported(string storeType)
		{
			// Every call fails with error 702, whatever storeType is.
			throw new ErrorCodeException(702, "Not implemented.");
		}

		/// <summary>
		/// Returns "" for key types other than RSA, DSA, EC, Ed25519 and Ed448.
		/// </summary>
		public override string GetPrivateKeyPem(string certId)
		{
			// No key bag for certId, after the optional first-key fallback, fails with 289 before
			// any decryption.
			SafeBagEntry entry = FindKeyEntry(certId);
			if (entry == null)
			{
				throw new ErrorCodeException(289, "Unable to parse private key");
			}
			try
			{
				// BuildPrivateKeyInfo also sets keyAlgorithmOid, which the check below reads. The
				// null it returns for an unknown algorithm never reaches ToPem, because the OID
				// check then fails and "" is returned.
				byte[] data = BuildPrivateKeyInfo(entry.EncryptedKeyBag, entry.PlainKeyBag);
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") || keyAlgorithmOid.Equals("1.2.840.10040.4.1") || keyAlgorithmOid.Equals("1.2.840.10045.2.1") || keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return PacketUtil.BytesToString(PacketUtil.ToPem(data, "PRIVATE KEY"));
				}
				return "";
			}
			catch (Exception)
			{
				// Decryption, parsing and encoding failures all surface as 289, including a 4001
				// FIPS refusal.
				throw new ErrorCodeException(289, "Unable to parse private key");
			}
		}

		/// <summary>
		/// Produces a PKCS#8 PrivateKeyInfo from the encrypted or plain bag, rebuilt with only the
		/// version, algorithm and private key, plus the public key for EdDSA, so any other fields
		/// of the source are left out. An encrypted bag takes precedence over a plain one, and
		/// unknown algorithms give null.
		/// </summary>
		private byte[] BuildPrivateKeyInfo(EncryptedKeyBag keyBag, PlainKeyBag plainKeyBag)
		{
			byte[] data = (plainKeyBag != null) ? plainKeyBag.Encode() : null;
			if (keyBag != null)
			{
				string algorithmOid = keyBag.Algorithm.Oid.Value;
				Asn1Element parameters = keyBag.Algorithm.Parameters;
				data = DecryptWithPasswordFallback(keyBag.EncryptedData.Value, algorithmOid, parameters);
			}
			PrivateKeyInfo keyInfo = new PrivateKeyInfo();
			keyInfo.Decode(data);
			keyAlgorithmOid = keyInfo.Algorithm.Oid.Value;
			// RSA gets a new PrivateKeyInfo whose algorithm has only its OID set. DSA and EC below
			// reuse the source identifier, keeping its parameters such as the domain or the named
			// curve.
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
			{
				byte[] keyData = PacketUtil.CopyBytes(keyInfo.PrivateKey.Value);
				keyInfo = new PrivateKeyInfo();
				keyInfo.Version.Value = 0;
				keyInfo.Algorithm.Oid.Value = keyAlgorithmOid;
				keyInfo.PrivateKey.Value = keyData;
				return PacketUtil.CopyBytes(keyInfo.Encode());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
			{
				byte[] keyData = PacketUtil.CopyBytes(keyInfo.PrivateKey.Value);
				PrivateKeyInfo dsaInfo = new PrivateKeyInfo();
				dsaInfo.Version.Value = 0;
				dsaInfo.Algorithm = keyInfo.Algorithm;
				dsaInfo.PrivateKey.Value = keyData;
				return PacketUtil.CopyBytes(dsaInfo.Encode());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
			{
				byte[] keyData = PacketUtil.CopyBytes(keyInfo.PrivateKey.Value);
				PrivateKeyInfo ecInfo = new PrivateKeyInfo();
				ecInfo.Version.Value = 0;
				ecInfo.Algorithm = keyInfo.Algorithm;
				ecInfo.PrivateKey.Value = keyData;
				return PacketUtil.CopyBytes(ecInfo.Encode());
			}
			// Ed25519 and Ed448 use version 1 because a public key is included. When the source
			// lacks one, it is derived from the private key.
			if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
			{
				byte[] keyData = PacketUtil.CopyBytes(keyInfo.PrivateKey.Value);
				PrivateKeyInfo edInfo = new PrivateKeyInfo();
				edInfo.Version.Value = 1;
				edInfo.Algorithm = keyInfo.Algorithm;
				edInfo.PrivateKey.Value = keyData;
				if (keyInfo.PublicKey == null || keyInfo.PublicKey.Length == 0)
				{
					EccKey eccKey = new EccKey();
					eccKey.SetCurve(keyInfo.Algorithm.Oid.Value);
					// The private key field wraps the key bytes in an inner OCTET STRING, so
					// ReadValueBytes unwraps them before the public key is computed.
					BerCodec privateKey = new BerCodec(keyData);
					eccKey.PrivateKey = privateKey.ReadValueBytes();
					eccKey.ComputePublicKey();
					BerCodec publicKey = new BerCodec();
					// Tag 129 (0x81) is the context-specific [1] tag that carries the public key
					// in this structure.
					publicKey.WriteTaggedBytes(eccKey.PublicKey, 129);
					// keyInfo here is a new decode of the bag bytes, so the stored key bag is left
					// unchanged.
					keyInfo.PublicKey = publicKey.GetEncoded();
				}
				edInfo.PublicKey = keyInfo.PublicKey;
				return PacketUtil.CopyBytes(edInfo.Encode());
			}
			return null;
		}

		/// <summary>
		/// With UseFirstKeyFallback set, this is true for any id once a key bag exists. No
		/// decryption is tried.
		/// </summary>
		public override bool HasPrivateKeyFor(string certId)
		{
			return FindKeyEntry(certId) != null;
		}

		/// <summary>
		/// The friendly name comes from the key bag, not the certificate bag. An id with no key and
		/// no fallback gives "".
		/// </summary>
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
		/// Reports the algorithm of the first key bag only, whatever certificates the store holds:
		/// 1 RSA, 2 DSA, 3 EC, 4 Ed25519 or Ed448, and -1 for an empty key list or another
		/// algorithm. Decryption errors are not caught here and reach the caller.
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
					string algorithmOid = keyBag.Algorithm.Oid.Value;
					Asn1Element parameters = keyBag.Algorithm.Parameters;
					data = DecryptWithPasswordFallback(keyBag.EncryptedData.Value, algorithmOid, parameters);
					keyInfo = new PrivateKeyInfo();
					keyInfo.Decode(data);
				}
				keyAlgorithmOid = keyInfo.Algorithm.Oid.Value;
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

		/// <summary>
		/// Builds a key handle from the key bag paired with certId. RSA and DSA keys are assembled
		/// from their parsed numbers through key factories, while EC and EdDSA keys go through
		/// LoadPkcs8Key with index 3 or 4 and the store's KeyProvider. Unknown algorithms give
		/// null, and any failure becomes 289.
		/// </summary>
		public override AsymmetricKeyHandle GetPrivateKey(string certId)
		{
			SafeBagEntry entry = FindKeyEntry(certId);
			if (entry == null)
			{
				throw new ErrorCodeException(289, "Unable to parse private key");
			}
			AsymmetricKeyHandle result;
			try
			{
				byte[] pkcs8 = null;
				PrivateKeyInfo keyInfo = null;
				if (entry.EncryptedKeyBag != null)
				{
					string algorithmOid = entry.EncryptedKeyBag.Algorithm.Oid.Value;
					Asn1Element parameters = entry.EncryptedKeyBag.Algorithm.Parameters;
					pkcs8 = DecryptWithPasswordFallback(entry.EncryptedKeyBag.EncryptedData.Value, algorithmOid, parameters);
				}
				else
				{
					if (entry.PlainKeyBag != null)
					{
						keyInfo = entry.PlainKeyBag;
						pkcs8 = keyInfo.Encode();
					}
				}
				if (keyInfo == null)
				{
					keyInfo = new PrivateKeyInfo();
					keyInfo.Decode(pkcs8);
				}
				keyAlgorithmOid = keyInfo.Algorithm.Oid.Value;
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					RsaKeyFields rsaFields = new RsaKeyFields();
					rsaFields.Decode(keyInfo.PrivateKey.Value);
					BigNumber modulus = new BigNumber(1, rsaFields.Modulus.Value);
					BigNumber publicExponent = new BigNumber(1, rsaFields.PublicExponent.Value);
					BigNumber privateExponent = new BigNumber(1, rsaFields.PrivateExponent.Value);
					BigNumber prime1 = new BigNumber(1, rsaFields.Prime1.Value);
					BigNumber prime2 = new BigNumber(1, rsaFields.Prime2.Value);
					BigNumber exponent1 = new BigNumber(1, rsaFields.Exponent1.Value);
					BigNumber exponent2 = new BigNumber(1, rsaFields.Exponent2.Value);
					BigNumber coefficient = new BigNumber(1, rsaFields.Coefficient.Value);
					AsymmetricKeyParams rsaParams = new RsaPrivateParams(modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);
					AsymmetricKeyFactory rsaFactory = CertificateChecker.GetKeyFactory("RSA");
					result = rsaFactory.CreatePrivateKey(rsaParams);
				}
				else
				{
					if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
					{
						DsaKeyParams dsaParams = new DsaKeyParams();
						// DSA domain parameters p, q and g come from the algorithm identifier's
						// parameters, while the private key field holds only x.
						dsaParams.Decode(keyInfo.Algorithm.Parameters.GetEncoding());
						DsaPrivateKey dsaKey = new DsaPrivateKey();
						dsaKey.Decode(keyInfo.PrivateKey.Value);
						BigNumber x = new BigNumber(1, dsaKey.X);
						BigNumber p = new BigNumber(1, dsaParams.P.Value);
						BigNumber q = new BigNumber(1, dsaParams.Q.Value);
						BigNumber g = new BigNumber(1, dsaParams.G.Value);
						AsymmetricKeyParams dsaPrivateParams = new DsaPrivateParams(x, p, q, g);
						AsymmetricKeyFactory dsaFactory = CertificateChecker.GetKeyFactory("DSA");
						result = dsaFactory.CreatePrivateKey(dsaPrivateParams);
					}
					else
					{
						if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
						{
							NamedKeyPair ecKey = new NamedKeyPair();
							// EC and EdDSA keys are parsed from the PKCS#8 bytes, decrypted or
							// those of the plain key bag.
							CertificateChecker.LoadPkcs8Key(ecKey, 3, pkcs8);
							result = CertificateChecker.ForProvider(ecKey, base.KeyProvider).ToPrivateKeyHandle();
						}
						else
						{
							if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
							{
								NamedKeyPair edKey = new NamedKeyPair();
								CertificateChecker.LoadPkcs8Key(edKey, 4, pkcs8);
								result = CertificateChecker.ForProvider(edKey, base.KeyProvider).ToPrivateKeyHandle();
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
				throw new ErrorCodeException(289, "Unable to parse private key");
			}
			return result;
		}

	    /// <param name="store">The store to set.</param>
	    public override void ExportCertificates(CertificateManager store)
		{
			// Each certificate is logged as PEM with its subject, issuer, serial number and
			// whether a key bag matches its local key id. The first-key fallback can make that
			// last value true for every certificate.
			for (int i = 0; i < Entries.Count; i++)
			{
				X509Cert certificate = ((CertificateEntry)Entries[i]).Certificate;
				store.LogCertificateDetails(PacketUtil.ToPem(this.GetEncoded(certificate), "CERTIFICATE"), PkcsStoreBase.GetSubject(certificate), GetIssuer(certificate), base.GetSerialNumber(certificate), HasPrivateKeyFor(((CertificateEntry)Entries[i]).LocalKeyId));
			}
		}

		public override CertificateHandle FindCertificate(string subjectDN, byte[] derData)
		{
			CertificateEntry found = null;
			// Entries is passed to CertificateChecker.SortLeavesLast before matching; the last matching entry
			// wins, and a DER match overrides a name match.
			CertificateChecker.SortLeavesLast(Entries);
			for (int i = 0; i < Entries.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)Entries[i];
				if (subjectDN.Equals("*"))
				{
					found = entry;
				}
				else
				{
					// Unlike GetCertificateAlias, this is a case-sensitive substring test on the
					// raw subject, so "CN=a" also matches "CN=abc".
					if (PkcsStoreBase.GetSubject(entry.Certificate).IndexOf(subjectDN, StringComparison.Ordinal) > -1)
					{
						found = entry;
					}
				}
				if (PacketUtil.BytesEqual(derData, this.GetEncoded(entry.Certificate)))
				{
					found = entry;
				}
			}
			if (found == null)
			{
				return null;
			}
			return ToHandle(found.Certificate);
		}

		/// <summary>
		/// Returns the first key bag whose local key id equals id exactly. Both ids come from
		/// GetBagAttribute, so a certificate and a key with the same localKeyId bytes give the same
		/// hex text. Bags without the attribute all share "", so id "" matches the first of them.
		/// </summary>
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

	    /// <exception cref="ErrorCodeException">if the store cannot be written</exception>
	    public override void Save(string certs, int certsAlg, int certsIter, int macIter, Certificate keyParams, CertificateInfo certInfo, ObjectList extKeys, string key, int lkID, string lkScheme, string lkResp)
	    {
	        try
	        {
	            // The Password given at load time is passed to BuildPfx together with the caller's
	            // settings.
	            byte[] pfx = CertificateChecker.BuildPfx(certs, certsAlg, this.Password, certsIter, macIter, keyParams, certInfo, extKeys, lkID, lkScheme, lkResp);
	            switch (this.StoreType)
	            {
	                // A file store (type 2) is overwritten at the path kept in SourceData. Any
	                // other store keeps the new PFX bytes in SourceData.
	                case 2:
	                    FileWriter writer = new FileWriter(PacketUtil.Utf8String(this.SourceData));
	                    writer.Write(pfx);
	                    writer.Close();
	                    break;
	                default:
	                    this.SourceData = PacketUtil.CopyBytes(pfx);
	                    break;
	            }
	        }
	        catch (Exception ex)
	        {
	            // Every failure, in building or in writing, is reported as 291 with the original
	            // message.
	            throw new ErrorCodeException(291, ErrorCodeException.MessageOf(ex));
	        }
	    }
	}
}
