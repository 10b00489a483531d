using System; 
using System.Security.Cryptography; 
using System.Windows.Forms; 
using System.Globalization;
using System.Security.AccessControl; 
using System.Security.Principal; 
using Microsoft.Win32; 
using App.Cryptography;

namespace App.Cryptography
{
    internal sealed class CryptoHelpers {

        public static int ShiftRightUnsigned(int i, int i2) {
            int ret = (int)(((uint)i) >> i2);
            return ret;
        }

        public static long ShiftRightUnsignedLong(long j, int i) {
            long ret = (long)(((ulong)j) >> i);
            return ret;
        }

        public static void SetCipherMode(SymmetricAlgorithm sa, CipherMode cm) {
            sa.Mode = cm;
        }

        public static void SetPaddingMode(SymmetricAlgorithm sa, PaddingMode pm) {
            sa.Padding = pm;
        }

        /// <summary>
        /// A KeyIvAlgorithm takes its IV through its own setter instead of the IV property.
        /// </summary>
        public static void SetIV(SymmetricAlgorithm sa, byte[] iv) {
            if (sa is KeyIvAlgorithm) {
                ((KeyIvAlgorithm)sa).d(iv);
            } else {
                sa.IV = iv;
            }
        }

        /// <summary>
        /// A KeyIvAlgorithm takes its key through its own setter instead of the Key property.
        /// </summary>
        public static void SetKey(SymmetricAlgorithm sa, byte[] key) {
            if (sa is KeyIvAlgorithm) {
                ((KeyIvAlgorithm)sa).C(key);
            } else {
                sa.Key = key;
            }
        }

        public static byte[] GetKey(SymmetricAlgorithm sa) {
            return sa.Key;
        }

        public static void SetKeySize(SymmetricAlgorithm sa, int i) {
            sa.KeySize = i;
        }

        /// <summary>
        /// For the two CryptoServiceProvider types the key size is fixed at construction, so the
        /// caller's reference is replaced by a new instance of the same type; any key already held
        /// by the old instance is not carried over.
        /// </summary>
        public static void CreateAsymmetricWithKeySize(ref AsymmetricAlgorithm aa, int i) {
            if (aa is RSACryptoServiceProvider) {
                aa = new RSACryptoServiceProvider(i);
            } else if (aa is DSACryptoServiceProvider) {
                aa = new DSACryptoServiceProvider(i);
            } else {
                aa.KeySize = i;
            }
        }

        /// <summary>
        /// Returns the algorithm's own parameter type (RSAParameters, DSAParameters or a
        /// provider-specific object), so callers must know which type to expect. An unlisted
        /// algorithm type throws.
        /// </summary>
        public static object ExportAsymmetricParameters(AsymmetricAlgorithm aa, bool bl) {
            object ret;
            if (aa is RSACryptoServiceProvider) {
                ret = ((RSACryptoServiceProvider)aa).ExportParameters(bl);
            } else if (aa is DSACryptoServiceProvider) {
                ret = ((DSACryptoServiceProvider)aa).ExportParameters(bl);
            } else if (aa is EcdsaCngAlgorithm) {
                ret = ((EcdsaCngAlgorithm)aa).K(bl);
            } else if (aa is RsaProvider) {
                ret = ((RsaProvider)aa).ExportParameters(bl);
            } else if (aa is DsaWrapperAlgorithm) {
                ret = ((DsaWrapperAlgorithm)aa).mQ(bl);
            } else if (aa is ParameterExportAlgorithm) {
                ret = ((ParameterExportAlgorithm)aa).mT(bl);
            } else if (aa is EcdsaManagedAlgorithm) {
                ret = ((EcdsaManagedAlgorithm)aa).g(bl);
            } else {
                throw new CryptographicException("Invalid asymmetric algorithm");
            }
            return ret;
        }

        public static int GetHashSize(HashAlgorithm ha) {
            return ha.HashSize;
        }

        /// <summary>
        /// Matching ignores case. Returns the digest size in bits, or -1 for an unknown name. The
        /// "sha-" spellings are accepted only for the SHA-2 sizes.
        /// </summary>
        public static int GetHashSizeByName(string str) {
            str = str.ToLower(CultureInfo.InvariantCulture);
            int ret;
            if (str.Equals("sha1"))
                ret = 160;
		    else if (str.Equals("sha256") || str.Equals("sha-256"))
                ret = 256;
		    else if (str.Equals("sha224") || str.Equals("sha-224"))
                ret = 224;
		    else if (str.Equals("sha384") || str.Equals("sha-384"))
                ret = 384;
		    else if (str.Equals("sha512") || str.Equals("sha-512"))
                ret = 512;
		    else if (str.Equals("sha512_224"))
                ret = 224;
		    else if (str.Equals("sha512_256"))
                ret = 256;
		    else if (str.Equals("md2") || str.Equals("md4") || str.Equals("md5"))
                ret = 128;
		    else if (str.Equals("ripemd160") || str.Equals("hmacripemd160"))
                ret = 160;
		    else if (str.Equals("md5sha1"))
                ret = 288;
		    else if (str.Equals("hmacmd5"))
                ret = 128;
		    else if (str.Equals("hmacsha1"))
                ret = 160;
		    else if (str.Equals("hmacsha256"))
                ret = 256;
		    else if (str.Equals("hmacsha384"))
                ret = 384;
		    else if (str.Equals("hmacsha512"))
                ret = 512;
		    else if (str.Equals("hmacsha224"))
                ret = 224;
		    else if (str.Equals("sha3_224"))
                ret = 224;
		    else if (str.Equals("sha3_256"))
                ret = 256;
		    else if (str.Equals("sha3_384"))
                ret = 384;
		    else if (str.Equals("sha3_512"))
                ret = 512;
            else
                ret = -1;
            return ret;
        }

        public static byte[] GetHashValue(HashAlgorithm ha) {
            return ha.Hash;
        }

        public static void SetHmacKey(KeyedHashAlgorithm kha, byte[] key) {
            kha.Key = key;
        }

        /// <summary>
        /// Only the first capture group of the name pattern (the cipher family) reaches the
        /// factory, so key size and mode suffixes such as "aes256-cbc" are matched but not used
        /// here. A name that does not match throws.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricAlgorithm(string str) {
            CipherInfo zu = SymmetricNamePattern.M(str);
            SymmetricAlgorithm ret;
            if (zu.M()) {
				ret = AlgorithmProviderFactory.D().mm(zu.O(1));
            } else {
                throw new CryptographicException("Symmetric algorithm \"" + str + "\" is not supported.");
            }
            return ret;
        }

        /// <summary>
        /// Same as CreateSymmetricAlgorithm, but the factory is obtained with the given selector
        /// value.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricAlgorithmWithKeySize(string str, int i) {
            CipherInfo zu = SymmetricNamePattern.M(str);
            SymmetricAlgorithm ret;
            if (zu.M()) {
				ret = AlgorithmProviderFactory.E(i).mm(zu.O(1));
            } else {
                throw new CryptographicException("Symmetric algorithm \"" + str + "\" is not supported.");
            }
            return ret;
        }

        public static RandomNumberGenerator CreateRandomGenerator() {
            // When ConnectionBase.av is 2 a "hash_drbg" generator is requested instead of "RNG".
            RandomNumberGenerator ret = AlgorithmProviderFactory.D().mp(ConnectionBase.av == 2 ? "hash_drbg" : "RNG");
            return ret;
        }

        /// <summary>
        /// Returns null instead of throwing when the generator cannot be created. Callers that pass
        /// the result on must handle null themselves.
        /// </summary>
        public static RandomNumberGenerator CreateRandomGeneratorOrNull() {
            RandomNumberGenerator rng = null;
            try {
                rng = CryptoHelpers.CreateRandomGenerator();
            } catch (CryptographicException) {
            }
            return rng;
        }

        public static HashAlgorithm CreateHashAlgorithm(string str) {
            return AlgorithmProviderFactory.D().Y(str);
        }

        public static HashAlgorithm CreateNamedHashAlgorithm(string str) {
            return AlgorithmProviderFactory.D().o(str);
        }

        public static byte[] ComputeNamedHash(string str, byte[] ba, int i, int i2) {
            HashAlgorithm ha = CryptoHelpers.CreateHashAlgorithm(str);
            return ha.ComputeHash(ba, i, i2);
        }

        public static byte[] ComputeHashOfBytes(string str, byte[] ba) {
            return CryptoHelpers.ComputeNamedHash(str, ba, 0, ba.Length);
        }

        public static KeyedHashAlgorithm CreateKeyedHashAlgorithm(string str) {
            return AlgorithmProviderFactory.D().z(str);
        }

        /// <summary>
        /// The flag chooses factory selector 2 when true and 1 when false.
        /// </summary>
        public static KeyedHashAlgorithm CreateKeyedHashAlgorithmForSize(string str, bool v) {
            return AlgorithmProviderFactory.E(v ? 2 : 1).z(str);
        }

        public static AsymmetricAlgorithm CreateAsymmetricAlgorithm(string str) {
            return AlgorithmProviderFactory.D().I(str);
        }

        public static byte[] GenerateRandomBytes(int i) {
            byte[] buffer = new byte[i];
            FillRandomRange(buffer, 0, i);
            return buffer;
        }

        public static void FillRandomBytes(byte[] ba) {
            FillRandomRange(ba, 0, ba.Length);
        }

        public static void FillWithRandom(RandomNumberGenerator rng, byte[] ba) {
			CryptoHelpers.CopyNonZeroRandom(rng, ba, 0, ba.Length);
        }

        /// <summary>
        /// The generator may be null here when creation failed, and it is passed on to
        /// CopyNonZeroRandom unchanged.
        /// </summary>
        public static void FillRandomRange(byte[] ba, int offset, int len) {
			CryptoHelpers.CopyNonZeroRandom(CryptoHelpers.CreateRandomGeneratorOrNull(), ba, offset, len);
        }

        /// <summary>
        /// The output never holds a zero byte, because GetNonZeroBytes is used. The length is
        /// clipped to the space left after offset: for a 10-byte array with offset 8 and len 5,
        /// only 2 bytes are written. An offset past the end gives a negative length and throws.
        /// </summary>
        public static void CopyNonZeroRandom(RandomNumberGenerator rng, byte[] ba, int offset, int len) {
            len = Math.Min(len, ba.Length - offset);
            byte[] tmpBytes = new byte[len];
            rng.GetNonZeroBytes(tmpBytes);
            Array.Copy(tmpBytes, 0, ba, offset, len);
        }

        public static byte[] SignData(object key, byte[] ba, string str) {
            return SignDataCore(key, ba, str, false);
        }

        /// <summary>
        /// For an EccKey where Z() is true and PacketUtil.uh accepts the name, the raw data is
        /// signed directly by EdDSA with no prehash. A CNG EdDSA provider is rejected. Every other
        /// key is hashed with the named algorithm and then signed.
        /// </summary>
        public static byte[] SignDataCore(object key, byte[] ba, string str, bool deterministic) {
            if (key is EccKey) {
                EccKey eck = (EccKey)key;
                if (eck.Z() && PacketUtil.uh(str)) {
                    AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm("EdDSA");
                    if (aa is EcdsaCngAlgorithm) {
                        throw new QuicException("EdDSA is not available in CNG."); 
                    }
                    EcdsaManagedAlgorithm eddsa = (EcdsaManagedAlgorithm)aa;
                    eddsa.K(eck);
                    return eddsa.L(ba);
                }
            }
            HashAlgorithm ha = CreateHashAlgorithm(str);
            byte[] hash = ha.ComputeHash(ba);
            return SignHashCore(key, hash, str, deterministic);
        }

        public static byte[] SignHash(object key, byte[] ba, string str)
        {
            return SignHashCore(key, ba, str, false);
        }

        public static byte[] SignHashCore(object key, byte[] ba, string str, bool deterministic)
        {
            return SignHashCoreWithPadding(key, ba, str, deterministic, str, -1, false, true);
        }

        public static byte[] SignHashWithPadding(object key, byte[] ba, string str, bool deterministic, string str2, int i, bool useSaltInERSA)
        {
            return SignHashCoreWithPadding(key, ba, str, deterministic, str2, i, useSaltInERSA, true);
        }

        /// <summary>
        /// The flag names do not describe their roles. useSaltInELGAMAL chooses the RSA scheme that
        /// takes a hash name (true) or the PSS call (false), and useSaltInERSA only switches a
        /// setting on the DSA and ECC providers. The hash name str2 and the value i go only to the
        /// non-CSP RSA paths.
        /// </summary>
        public static byte[] SignHashCoreWithPadding(object key, byte[] ba, string str, bool deterministic, string str2, int i, bool useSaltInERSA, bool useSaltInELGAMAL)
        {
            byte[] ret;
            if (key is RSAParameters) {
                AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm("RSA");
                if (aa is RSACryptoServiceProvider) {
                    // FIPS mode rejects RSA keys under 2048 bits for signing, but only on the CSP
                    // path. For example, a 128-byte modulus is 1024 bits and throws.
                    if (AlgorithmProviderFactory.c() && ((RSAParameters) key).Modulus.Length * 8 < 2048) {
                        throw new CryptographicException("Could not generate signature: FIPS mode requires that the RSA modulus size for signature generation must be 2048 bits or more, but the size is only " + (((RSAParameters)key).Modulus.Length * 8) + " bits.");
                    }
                    RSACryptoServiceProvider saRSA = (RSACryptoServiceProvider)aa;
                    RSAParameters RSAparams = (RSAParameters)key;
                    // The CSP needs parameter arrays at their exact lengths, so leading zeros are
                    // restored or trimmed before import.
                    NormalizeRsaParameters(ref RSAparams);
                    saRSA.ImportParameters(RSAparams);
                    ret = saRSA.SignHash(ba, str);
                } else {
                    RsaProvider saRSACH = (RsaProvider)aa;
                    saRSACH.ImportParameters((RSAParameters)key);
                    if (useSaltInELGAMAL) {
                        ret = saRSACH.SignHashWithName(ba, str, deterministic, str2, i);
                    } else {
                        ret = saRSACH.SignHashPss(ba, deterministic, str2, i);
                    }
                }
            } else if (key is DSAParameters) {
                AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm("DSA");
                if (aa is DSACryptoServiceProvider) {
                    DSACryptoServiceProvider saDSA = (DSACryptoServiceProvider)aa;
                    DSAParameters DSAparams = (DSAParameters)key;
                    NormalizeDsaParameters(ref DSAparams);
                    saDSA.ImportParameters(DSAparams);
                    ret = saDSA.SignHash(ba, str);
                } else {
                    DsaWrapperAlgorithm saDSACNG = (DsaWrapperAlgorithm)aa;
                    saDSACNG.mX((DSAParameters)key);
                    if (useSaltInERSA) saDSACNG.w(1);
                    ret = saDSACNG.g(ba, str);
                }
            } else if (key is EccKey) {
                EccKey eckey = (EccKey)key;
                AsymmetricAlgorithm aa;
                // EdDSA or ECDSA is chosen from the key, and the data passed here is used as
                // given.
                if (eckey.Z()) {
                    aa = CreateAsymmetricAlgorithm("EdDSA");
                } else {
                    aa = CreateAsymmetricAlgorithm("ECDSA");
                }
                if (aa is EcdsaCngAlgorithm) {
                    EcdsaCngAlgorithm NetECDsa = (EcdsaCngAlgorithm)aa;
                    NetECDsa.q(eckey);
                    if (useSaltInERSA) NetECDsa.mH(1);
                    ret = NetECDsa.y(ba);
                } else {
                    EcdsaManagedAlgorithm NetECDsaCNG = (EcdsaManagedAlgorithm)aa;
                    NetECDsaCNG.K(eckey);
                    if (useSaltInERSA) NetECDsaCNG.y(1);
                    ret = NetECDsaCNG.w(ba);
                }
            } else
                throw new CryptographicException("Cannot use \"" + key.ToString() + "\" algorithm for data signing.");
            return ret;
        }

        public static bool VerifyData(object key, byte[] ba1, byte[] ba2, string str) {
            return VerifyDataCore(key, ba1, ba2, str, false);
        }

        /// <summary>
        /// Any CryptographicException is reported as false, so a malformed key or signature looks
        /// the same as a mismatch. Note the argument order: ba1 is the signature and ba2 is the
        /// data.
        /// </summary>
        public static bool VerifyDataCore(object key, byte[] ba1, byte[] ba2, string str, bool useSaltInELGAMAL) {
            bool ret;
            try {
                if (key is EccKey) {
                    EccKey eckey = (EccKey)key;
                    if (eckey.Z() && PacketUtil.uh(str)) {
                        AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm("EdDSA");
                        if (aa is EcdsaCngAlgorithm) {
                            throw new QuicException("EdDSA is not available in CNG."); 
                        }
                        EcdsaManagedAlgorithm eddsa = (EcdsaManagedAlgorithm)aa;
                        eddsa.K(eckey);
                        return eddsa.Y(ba2, ba1);
                    }
                }
                HashAlgorithm ha = CreateHashAlgorithm(str);
                byte[] hash = ha.ComputeHash(ba2);
                ret = VerifyHashWithPadding(key, ba1, hash, str, useSaltInELGAMAL, str, -1);
            } catch (CryptographicException) {
                ret = false;
            }
            return ret;
        }

        public static bool VerifyHash(object key, byte[] ba1, byte[] ba2, string str)
        {
            return VerifyHashCore(key, ba1, ba2, str, false, str, -1, true);
        }

        public static bool VerifyHashWithPadding(object key, byte[] ba1, byte[] ba2, string str, bool useSaltInELGAMAL, string str2, int i)
        {
            return VerifyHashCore(key, ba1, ba2, str, useSaltInELGAMAL, str2, i, true);
        }

        /// <summary>
        /// ba1 is the signature and ba2 is the hash. Any key that is neither RSAParameters nor
        /// EccKey is cast to DSAParameters. A key of another type fails that cast with
        /// InvalidCastException, which is not caught here.
        /// </summary>
        public static bool VerifyHashCore(object key, byte[] ba1, byte[] ba2, string str, bool useSaltInELGAMAL, string str2, int i, bool useSaltInERSA)
        {
            bool ret;
            try {
                if (key is RSAParameters) {
                    AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm("RSA");
                    if (aa is RSACryptoServiceProvider) {
                        RSACryptoServiceProvider saRSA = (RSACryptoServiceProvider)aa;
                        RSAParameters RSAparams = (RSAParameters)key;
                        NormalizeRsaParameters(ref RSAparams);
                        saRSA.ImportParameters(RSAparams);
                        // The signature is left-padded to the modulus length, because the CSP
                        // rejects signatures whose leading zero bytes have been dropped.
                        byte[] hash = PadToLength(RSAparams.Modulus.Length, ba1);
                        ret = saRSA.VerifyHash(ba2, str, hash);
                    } else {
                        RsaProvider saRSACH = (RsaProvider)aa;
                        saRSACH.ImportParameters((RSAParameters)key);
                        ret = saRSACH.VerifySignatureWithHash(ba2, str, ba1, useSaltInELGAMAL, str2, i, useSaltInERSA);
                    }
                } else if (key is EccKey) {
                    // EdDSA or ECDSA is chosen from the key, as SignHashCoreWithPadding signs.
                    AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm(((EccKey)key).Z() ? "EdDSA" : "ECDSA");
                    if (aa is EcdsaCngAlgorithm) {
                        EcdsaCngAlgorithm NetECDsa = (EcdsaCngAlgorithm)aa;
                        NetECDsa.q((EccKey)key);
                        ret = NetECDsa.H(ba2, ba1);
                    } else {
                        EcdsaManagedAlgorithm NetECDsaCNG = (EcdsaManagedAlgorithm)aa;
                        NetECDsaCNG.K((EccKey)key);
                        ret = NetECDsaCNG.N(ba2, ba1);
                    }
                } else {
                    AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm("DSA");
                    if (aa is DSACryptoServiceProvider) {
                        DSACryptoServiceProvider saDSA = (DSACryptoServiceProvider)aa;
                        DSAParameters DSAparams = (DSAParameters) key;
                        NormalizeDsaParameters(ref DSAparams);
                        saDSA.ImportParameters(DSAparams);
                        // A CSP DSA signature is r followed by s, each the length of Q. For a
                        // 20-byte Q the signature is padded to 40 bytes.
                        byte[] hash = PadToLength(DSAparams.Q.Length * 2, ba1);
                        ret = saDSA.VerifyHash(ba2, str, hash);
                    } else {
                        DsaWrapperAlgorithm saDSACNG = (DsaWrapperAlgorithm)aa;
                        saDSACNG.mX((DSAParameters) key);
                        ret = saDSACNG.U(ba2, str, ba1);
                    }
                }
            } catch (CryptographicException) {
                ret = false;
            }
            return ret;
        }

        public static byte[] Encrypt(object key, byte[] ba, bool useSaltInERSA)
        {
            return EncryptCore(key, ba, useSaltInERSA, null, null, null);
        }

        /// <summary>
        /// Only RSAParameters can encrypt. On the CSP path the bool chooses OAEP (true) or PKCS#1
        /// v1.5, and the extra arguments are ignored there. Any other key throws, and its name is
        /// given as "DSA" or "UNKNOWN".
        /// </summary>
        public static byte[] EncryptCore(object key, byte[] ba, bool useSaltInERSA, byte[] bytes, object arc6m, string str)
        {
            string str2 = "UNKNOWN";
            byte[] ret;
            if (key is RSAParameters) {
                str2 = "RSA";
                AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm(str2);
                if (aa is RSACryptoServiceProvider) {
                    RSACryptoServiceProvider saRSA = (RSACryptoServiceProvider) aa;
                    RSAParameters RSAparams = (RSAParameters) key;
                    NormalizeRsaParameters(ref RSAparams);
                    saRSA.ImportParameters(RSAparams);
                    ret = saRSA.Encrypt(ba, useSaltInERSA);
                } else {
                    RsaProvider NetRSACNG = (RsaProvider)aa;
                    NetRSACNG.ImportParameters((RSAParameters)key);
                    ret = NetRSACNG.EncryptWithPadding(ba, useSaltInERSA, bytes, arc6m, str);
                }
            } else {
                if (key is DSAParameters) {
                    str2 = "DSA";
                }
                throw new CryptographicException("Algorithm \"" + str2 + "\" cannot be used to for public-key data encryption.");
            }
            return ret;
        }

        public static byte[] Decrypt(object key, byte[] ba, bool useSaltInERSA)
        {
            return DecryptCore(key, ba, useSaltInERSA, null, null, null);
        }

        /// <summary>
        /// Mirrors EncryptCore: the padding choice and the extra arguments must match the ones used
        /// to encrypt.
        /// </summary>
        public static byte[] DecryptCore(object key, byte[] ba, bool useSaltInERSA, byte[] bytes, object arc6m, string str)
        {
            string str2 = "UNKNOWN";
            byte[] ret;
            if (key is RSAParameters) {
                str2 = "RSA";
                AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm(str2);
                if (aa is RSACryptoServiceProvider) {
                    RSACryptoServiceProvider saRSA = (RSACryptoServiceProvider) aa;
                    RSAParameters RSAparams = (RSAParameters) key;
                    NormalizeRsaParameters(ref RSAparams);
                    saRSA.ImportParameters(RSAparams);
                    ret = saRSA.Decrypt(ba, useSaltInERSA);
                } else {
                    RsaProvider saRSACH = (RsaProvider)aa;
                    saRSACH.ImportParameters((RSAParameters)key);
                    ret = saRSACH.DecryptWithPadding(ba, useSaltInERSA, bytes, arc6m, str);
                }
            } else {
                if (key is DSAParameters) {
                    str2 = "DSA";
                }
                throw new CryptographicException("Algorithm \"" + str2 + "\" cannot be used to for public-key data decryption.");
            }
            return ret;
        }

        /// <summary>
        /// i is the iteration count and i2 is the output length in bytes; the builder takes bits,
        /// so 32 bytes becomes 256. In FIPS mode the work goes to the FIPS path.
        /// </summary>
        public static byte[] DeriveKeyPbkdf2(int i, string str, byte[] saltValue, byte[] passwordBytes, int i2)
        {
            if (AlgorithmProviderFactory.c()) {
                return DeriveKeyPbkdf2Fips(i, str, saltValue, passwordBytes, i2);
            } else {
                KeyDerivationBuilder arc6 = new KeyDerivationBuilder(); 
				arc6.x(str); 
				arc6.f(i2 * 8); 
				arc6.D(saltValue); 
				arc6.R(i); 
				arc6.N(passwordBytes); 
				return arc6.t();
            }
        }

        private static byte[] DeriveKeyPbkdf2Fips(int i, string str, byte[] ba1, byte[] ba2, int i2)
        {
            // This check runs on the third argument, which DeriveKeyPbkdf2 passes as the salt;
            // the fourth holds the password bytes.
            if (ba1.Length < 16) {
                throw new CryptographicException("Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + ba1.Length + " bytes.");
            }
            if (ConnectionBase.D()) {
                return Pbkdf2Deriver.o(i, str, ba1, ba2, i2);
            } else {
                throw new CryptographicException("FIPS compliant PBKDF2 is supported for Windows only.");
            }
        }

        /// <summary>
        /// The first key must hold the private part and the second the peer's public part. Both
        /// must be on the same curve. A null second key throws NullReferenceException before the
        /// curve check.
        /// </summary>
        public static byte[] DeriveSharedSecret(EccKey tA, EccKey tA2)
        {
            byte[] bytes;
            if (tA == null) {
                throw new CryptographicException("Private key is missing. Should not happen.");
            }
            if (tA.tw != tA2.tw) {
                throw new CryptographicException("Not on the same curve. Should not happen.");
            }
            if (ConnectionBase.ar) {
                EcdsaCngAlgorithm NetECDh = new EcdsaCngAlgorithm();
                NetECDh.q(tA);
                bytes = NetECDh.r(tA2, 99, null, null, null);
            } else {
                bytes = EcdsaManagedAlgorithm.Y(tA.b(), tA2, false);
            }
            return bytes;
        }
        
        public static object GenerateEcdhKey(int i)
        {
            AsymmetricAlgorithm aa = CreateAsymmetricAlgorithm("ecdh");
            object obj;
            if (aa is EcdsaCngAlgorithm) {
                EcdsaCngAlgorithm NetECDh = (EcdsaCngAlgorithm)aa;
                NetECDh.t(i);
                obj = NetECDh.K(true);
            } else {
                EcdsaManagedAlgorithm NetECDhCNG = (EcdsaManagedAlgorithm)aa;
                NetECDhCNG.f(i);
                obj = NetECDhCNG.g(true);
            }
            return obj;
        }

        /// <summary>
        /// Drops the single sign byte that a two's-complement encoding adds in front of a value
        /// whose top bit is set.
        /// </summary>
        public static byte[] ToUnsignedBytes(BigNumber bF)
        {
            return StripLeadingZero(bF.S());
        }

        /// <summary>
        /// Removes at most one leading zero, and only one. An empty array throws.
        /// </summary>
        public static byte[] StripLeadingZero(byte[] ba)
        {
            byte[] ret;
            if (ba[0] == 0) {
                ret = new byte[ba.Length - 1];
                Array.Copy(ba, 1, ret, 0, ret.Length);
                ba = ret;
            }
            return ba;
        }

        public static void NormalizeDsaParameters(ref DSAParameters dsp)
        {
            // The P bit length is rounded to a multiple of 64, allowing for one extra sign byte.
            // For a 129-byte P: (1032 + 8) / 64 * 64 = 1024 bits, so the values are fitted to 128
            // bytes.
            int i = (dsp.P.Length * 8 + 8) / 64 * 64;
            dsp.Y = CryptoHelpers.PadToLength(i / 8, dsp.Y);
            dsp.G = CryptoHelpers.PadToLength(i / 8, dsp.G);
            dsp.P = CryptoHelpers.PadToLength(i / 8, dsp.P);
            int i2;
            // The Q size follows from the P size: 160 bits below 2048, 224 or 256 bits in the 2048
            // band (256 when Q is 31 to 33 bytes long), and 256 bits from 3072 up.
            if (i < 2048) {
                i2 = 160;
            } else if (i < 3072) {
                if (dsp.Q.Length <= 33 && dsp.Q.Length >= 31) {
                    i2 = 256;
                } else {
                    i2 = 224;
                }
            } else {
                i2 = 256;
            }
            dsp.Q = CryptoHelpers.PadToLength(i2 / 8, dsp.Q);
            dsp.X = CryptoHelpers.PadToLength(i2 / 8, dsp.X);
        }

        /// <summary>
        /// HmacCipher.D gives the modulus size in bits. The modulus and D get the full length, and
        /// the CRT values get half of it. A null modulus leaves everything unchanged.
        /// </summary>
        public static void NormalizeRsaParameters(ref RSAParameters rsap)
        {
            if (rsap.Modulus == null) {
                return;
            }
            int i = HmacCipher.D(rsap);
            rsap.Modulus = CryptoHelpers.PadToLength(i / 8, rsap.Modulus);
            rsap.D = CryptoHelpers.PadToLength(i / 8, rsap.D);
            rsap.P = CryptoHelpers.PadToLength(i / 16, rsap.P);
            rsap.Q = CryptoHelpers.PadToLength(i / 16, rsap.Q);
            rsap.DQ = CryptoHelpers.PadToLength(i / 16, rsap.DQ);
            rsap.InverseQ = CryptoHelpers.PadToLength(i / 16, rsap.InverseQ);
            rsap.DP = CryptoHelpers.PadToLength(i / 16, rsap.DP);
        }

        /// <summary>
        /// Left-pads with zeros or trims leading bytes so the big-endian value fits exactly i
        /// bytes. Trimming drops bytes from the front whatever their value. Null gives null, and an
        /// array already of length i is returned as the same instance.
        /// </summary>
        public static byte[] PadToLength(int i, byte[] ba)
        {
            byte[] ret;
            if (ba == null) {
                ret = null;
            } else {
                int i2 = i - ba.Length;
                if (i2 != 0) {
                    byte[] tmp = new byte[ba.Length + i2];
                    if (i2 > 0) {
                        Array.Copy(ba, 0, tmp, i2, ba.Length);
                    } else {
                        Array.Copy(ba, -i2, tmp, 0, tmp.Length);
                    }
                    ret = tmp;
                } else {
                    ret = ba;
                }
            }
            return ret;
        }

        public static int GetMinKeySize(KeySizes k)
        {
            return k.MinSize;
        }

        public static int GetMaxKeySize(KeySizes k)
        {
            return k.MaxSize;
        }

        public static int GetSkipSize(KeySizes k)
        {
            return k.SkipSize;
        }

        /// <summary>
        /// A size is valid when it lies within a range and is a whole step from its minimum. A step
        /// of 0 allows the minimum alone.
        /// </summary>
        public static bool IsValidKeySize(KeySizes[] keySizes, int num)
        {
            for (int i = 0; i < keySizes.Length; i++) {
                KeySizes ks = keySizes[i];
                if (num >= GetMinKeySize(ks) && num <= GetMaxKeySize(ks)) {
                    int j = num - GetMinKeySize(ks);
                    if (GetSkipSize(ks) == 0 ? j == 0 : j % GetSkipSize(ks) == 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Always throws. The message takes the overall minimum and maximum, but only the first
        /// nonzero step size.
        /// </summary>
        public static void ThrowInvalidKeySize(KeySizes[] ks)
        {
            int min = 0;
            int max = 0;
            int ss = 0;
            for (int i = 0; i < ks.Length; i++) {
                KeySizes kSize = ks[i];
                if (min == 0 || GetMinKeySize(kSize) < min) {
                    min = GetMinKeySize(kSize);
                }
                if (max == 0 || GetMaxKeySize(kSize) > max) {
                    max = GetMaxKeySize(kSize);
                }
                if (ss == 0) {
                    ss = GetSkipSize(kSize);
                }
            }
            throw new CryptographicException("Invalid key size: must be a multiple of " + ss + " bits between " + min + " and " + max + ".");
        }

        /// <summary>
        /// If the first test value differs from BigNumber.aav it is returned when it lies within
        /// [bf, bf2], or null otherwise. While bf4 is even, the method recurses with bf4 halved.
        /// Otherwise it searches from the first candidate of the right form at or above bf, and
        /// returns the first value that passes lI(20), or null.
        /// </summary>
        private static BigNumber FindPrimeCandidate(BigNumber bf, BigNumber bf2, BigNumber bf3, BigNumber bf4)
        {
            BigNumber ext = bf3.b(bf4);
            BigNumber bf5 = BigNumber.c(2L);
            if (!ext.Equals(BigNumber.aav)) {
                return bf.lD(ext) <= 0 && ext.lD(bf2) <= 0 ? ext : null;
            } else if (bf4.N(0)) {
                return FindPrimeCandidate(bf, bf2, BigNumber.aav.E(bf3).V(bf4).P(bf5).S(bf3), bf4.V(bf5));
            }
            BigNumber bf6 = bf3.E(bf).P(bf4).S(bf);
            if (bf6.lD(bf2) == 1) {
                return null;
            }
            PrimalityTester jacobiElemRand = new PrimalityTester(bf6, bf2, bf4);
            BigNumber bf7 = jacobiElemRand.V();
            while (bf7 != null) {
                if (bf7.lI(20)) {
                    return bf7;
                }
                bf7 = jacobiElemRand.V();
            }
            return null;
        }
        
        /// <summary>
        /// Tries random starting points in the range. On the 16th pass the lowest candidate is
        /// tried first, and it is returned only when the search from it finds nothing further. The
        /// upper bound of the search is capped at bf2. Because the counter is never reset, the loop
        /// can run without end once the 16th pass is over.
        /// </summary>
        public static BigNumber GenerateRandomBigInteger(BigNumber bf, BigNumber bf2, BigNumber bf3, BigNumber bf4, Random random)
        {
            int i = 0;
            while (true) {
                BigNumber candidate;
                if ((i = i + 1) == 16) {
                    candidate = FindPrimeCandidate(bf, bf2, bf3, bf4);
                    if (candidate == null)
                        return null;
                    if (FindPrimeCandidate(candidate, bf2, bf3, bf4) == null)
                        return candidate;
                }
                BigNumber bf5 = bf2.E(bf);
                do {
                    candidate = new BigNumber(bf5.i(), random);
                } while (candidate.lD(bf5) > 0);
                candidate = candidate.S(bf);
                BigNumber bf6 = candidate.S(bf4.V(BigNumber.c(bf2.i())));
                if (bf6.lD(bf2) > 0) {
                    bf6 = bf2;
                }
                candidate = FindPrimeCandidate(candidate, bf6, bf3, bf4);
                if (candidate != null)
                    return candidate;
            }
        }

        /// <summary>
        /// Reads SEQUENCE { INTEGER r, INTEGER s } into co.w and co.H. It accepts the short length
        /// form or a long form of up to 4 bytes. Each INTEGER length must fit in one byte below
        /// 128. Returns false, and does not throw, on any malformed input.
        /// </summary>
        public static bool ParseDsaSignature(byte[] ba, SignatureComponents co)
        {
            int i = ba == null ? 0 : ba.Length;
            if (i < 6) {
                return false;
            }
            int i2 = 0;
            if (ba[i2++] != 48) {
                return false;
            }
            int i3 = ba[i2++] & 255;
            int i4 = 0;
            if ((i3 & 128) > 0) {
                i3 &= -129;
                if (i3 > 4) {
                    return false;
                }
                for (int i5 = 0; i5 < i3; i5++) {
                    if (i2 >= i) {
                        return false;
                    }
                    i4 = (i4 << 8) | (ba[i2++] & 255);
                }
            } else {
                i4 = i3;
            }
            if (i2 + i4 > i) {
                return false;
            }
            if (ba[i2++] != 2) {
                return false;
            }
            int i6 = ba[i2++] & 255;
            if (i2 + i6 > i) {
                return false;
            }
            co.w = new byte[i6];
            Array.Copy(ba, i2, co.w, 0, i6);
            i2 += i6;
            // At least two bytes must remain for the tag and length of s.
            if (i2 + 1 >= i) {
                return false;
            }
            if (ba[i2++] != 2) {
                return false;
            }
            int i7 = ba[i2++] & 255;
            if (i2 + i7 > i) {
                return false;
            }
            co.H = new byte[i7];
            Array.Copy(ba, i2, co.H, 0, i7);
            return true;
        }

        /// <summary>
        /// Adds a leading zero when the top bit is set, so the value stays positive in DER. Drops
        /// one superfluous leading zero. One-byte inputs are left alone.
        /// </summary>
        public static byte[] NormalizeDerInteger(byte[] ba)
        {
            byte[] ret = ba;
            int i = ba.Length;
            if (i > 1 && (ba[0] & 255) >= 128) {
                ret = new byte[i + 1];
                Array.Copy(ba, 0, ret, 1, i);
            } else if (i > 2 && ba[0] == 0 && (ba[1] & 255) < 128) {
                ret = new byte[i - 1];
                Array.Copy(ba, 1, ret, 0, ret.Length);
            }
            return ret;
        }
        
        /// <summary>
        /// Builds the DER form of a signature from r and s. The total is 4 header bytes plus both
        /// integers. When that total is 128 or more, a single 0x81 length byte is used, which
        /// limits the content to 255 bytes.
        /// </summary>
        public static byte[] EncodeDsaSignature(byte[] ba, byte[] ba2)
        {
            byte[] ret;
            int i = 0;
            ba = CryptoHelpers.NormalizeDerInteger(ba);
            ba2 = CryptoHelpers.NormalizeDerInteger(ba2);
            int i2 = ba.Length + ba2.Length + 4;
            if ((i2 & 128) > 0) {
                ret = new byte[i2 + 3];
                ret[i++] = 48;
                ret[i++] = 129;
            } else {
                ret = new byte[i2 + 2];
                ret[i++] = 48;
            }
            ret[i++] = (byte)(i2 & 255);
            ret[i++] = 2;
            ret[i++] = (byte)(ba.Length & 255);
            Array.Copy(ba, 0, ret, i, ba.Length);
            i += ba.Length;
            ret[i++] = 2;
            ret[i++] = (byte) (ba2.Length & 255);
            Array.Copy(ba2, 0, ret, i, ba2.Length);
            return ret;
        }

        public static bool IsWeakDesKey(byte[] ba)
        {
            return CryptoHelpers.IsWeakDesKeyAt(ba, 0);
        }

        /// <summary>
        /// Compares the 8 bytes at offset i against a fixed table, byte for byte, so parity bits
        /// must match exactly. The caller must provide at least i + 8 bytes.
        /// </summary>
        public static bool IsWeakDesKeyAt(byte[] ba, int i)
        {
            byte[] array = new byte[] { 1, 254, 1, 254, 1, 254, 1, 254};
            byte[] array2 = new byte[] { 254, 1, 254, 1, 254, 1, 254, 1};
            byte[] array3 = new byte[] { 31, 224, 31, 224, 14, 241, 14, 241};
            byte[] array4 = new byte[] { 224, 31, 224, 31, 241, 14, 241, 14};
            byte[] array5 = new byte[] { 1, 224, 1, 224, 1, 241, 1, 241};
            byte[] array6 = new byte[] { 224, 1, 224, 1, 241, 1, 241, 1};
            byte[] array7 = new byte[] { 31, 254, 31, 254, 14, 254, 14, 254};
            byte[] array8 = new byte[] { 254, 31, 254, 31, 254, 14, 254, 14};
            byte[] array9 = new byte[] { 1, 31, 1, 31, 1, 14, 1, 14};
            byte[] array10 = new byte[] { 31, 1, 31, 1, 14, 1, 14, 1};
            byte[] array11 = new byte[] { 224, 254, 224, 254, 241, 254, 241, 254};
            byte[] array12 = new byte[] { 254, 224, 254, 224, 254, 241, 254, 241};
            byte[][] array13 = new byte[][] { array, array2, array3, array4, array5, array6, array7, array8, array9, array10, array11, array12};
            for (int j = 0; j < array13.Length; j++) {
                bool b = true;
                for (int k = 0; k < 8; k++) {
                    if (array13[j][k] != ba[k + i]) {
                        b = false;
                        break;
                    }
                }
                if (b) {
                    return true;
                }
            }
            return false;
        }

        public static bool IsSemiWeakDesKey(byte[] ba)
        {
            return CryptoHelpers.IsSemiWeakDesKeyAt(ba, 0);
        }

        /// <summary>
        /// Uses the same exact 8-byte comparison as IsWeakDesKeyAt, against a second fixed table.
        /// </summary>
        public static bool IsSemiWeakDesKeyAt(byte[] ba, int i)
        {
            byte[] array = new byte[] { 1, 1, 1, 1, 1, 1, 1, 1};
            byte[] array2 = new byte[] { 254, 254, 254, 254, 254, 254, 254, 254};
            byte[] array3 = new byte[] { 31, 31, 31, 31, 14, 14, 14, 14};
            byte[] array4 = new byte[] { 224, 224, 224, 224, 241, 241, 241, 241};
            byte[][] array5 = new byte[][] { array, array2, array3, array4};
            for (int j = 0; j < array5.Length; j++) {
                bool b = true;
                for (int k = 0; k < 8; k++) {
                    if (array5[j][k] != ba[k + i]) {
                        b = false;
                        break;
                    }
                }
                if (b) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Group 1 is the cipher family, used by CreateSymmetricAlgorithm. Later groups capture the
        /// size and mode suffixes.
        /// </summary>
        private static AttributePattern SymmetricNamePattern = new AttributePattern("((?:3|triple)?des|aes-gcm$|aes-ccm$|aes-ocb$|aes|rijndael|rc2|cast5|cast128|(?:blow|two)fish|rc4|chacha20-poly1305|chacha20|idea|salsa20|arcfour|(?:xx|x)?tea)((?<=aes)128|192|256)?((?<=arcfour)[128|256])?(?:(?<=(?:3|triple)des)-ede)?(?:-(cbc|ecb))?", 4);
    }
}
