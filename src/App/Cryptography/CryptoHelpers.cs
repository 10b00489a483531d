using System; 
using System.Security.Cryptography; 
using System.Globalization;

namespace App.Cryptography
{
    /// <summary>
    /// Has only static members and keeps no mutable state of its own; algorithm objects it needs
    /// are created per call, so settings made on one result never reach the next call.
    /// </summary>
    internal sealed class CryptoHelpers {

        /// <summary>
        /// Casting to uint makes the shift fill with zero bits instead of copying the sign bit: for
        /// value -8 and shift 1 the result is 2147483644, while -8 &gt;&gt; 1 would give -4. C#
        /// uses only the low five bits of shift, so a shift of 33 acts as 1.
        /// </summary>
        public static int ShiftRightUnsigned(int value, int shift) {
            return (int)(((uint)value) >> shift);
        }

        /// <summary>
        /// Same zero-filling shift for 64-bit values; here C# uses only the low six bits of shift,
        /// so 65 acts as 1. For value -1 and shift 60 the result is 15.
        /// </summary>
        public static long ShiftRightUnsignedLong(long value, int shift) {
            return (long)(((ulong)value) >> shift);
        }

        public static void SetCipherMode(SymmetricAlgorithm algorithm, CipherMode mode) {
            algorithm.Mode = mode;
        }

        public static void SetPaddingMode(SymmetricAlgorithm algorithm, PaddingMode padding) {
            algorithm.Padding = padding;
        }

        /// <summary>
        /// KeyIvAlgorithm instances get the IV through SetRawIV; for any other SymmetricAlgorithm
        /// the IV property setter runs, which in .NET rejects an array whose length is not the
        /// block size in bytes with a CryptographicException.
        /// </summary>
        public static void SetIV(SymmetricAlgorithm algorithm, byte[] iv) {
            if (algorithm is KeyIvAlgorithm) {
                ((KeyIvAlgorithm)algorithm).SetRawIV(iv);
            } else {
                algorithm.IV = iv;
            }
        }

        /// <summary>
        /// Same split as SetIV: KeyIvAlgorithm takes the bytes through SetRawKey, while the .NET
        /// Key property setter throws a CryptographicException for a length that is not a legal key
        /// size of the algorithm.
        /// </summary>
        public static void SetKey(SymmetricAlgorithm algorithm, byte[] key) {
            if (algorithm is KeyIvAlgorithm) {
                ((KeyIvAlgorithm)algorithm).SetRawKey(key);
            } else {
                algorithm.Key = key;
            }
        }

        public static byte[] GetKey(SymmetricAlgorithm algorithm) {
            return algorithm.Key;
        }

        public static void SetKeySize(SymmetricAlgorithm algorithm, int keySize) {
            algorithm.KeySize = keySize;
        }

        /// <summary>
        /// For the two CSP types a new instance built with keySize replaces the caller's reference,
        /// so anything set on the old instance is not carried over. Any other algorithm keeps its
        /// identity and only its KeySize property changes, which .NET rejects for a size the
        /// algorithm does not list as legal.
        /// </summary>
        public static void CreateAsymmetricWithKeySize(ref AsymmetricAlgorithm algorithm, int keySize) {
            if (algorithm is RSACryptoServiceProvider) {
                algorithm = new RSACryptoServiceProvider(keySize);
            } else if (algorithm is DSACryptoServiceProvider) {
                algorithm = new DSACryptoServiceProvider(keySize);
            } else {
                algorithm.KeySize = keySize;
            }
        }

        /// <summary>
        /// Tests the types in this fixed order and uses the first match, so a type deriving from
        /// one tested earlier takes that earlier branch. The boxed result is RSAParameters or
        /// DSAParameters for the CSP types and whatever the other providers' export methods return
        /// otherwise; callers must know which key type they passed to unbox it.
        /// </summary>
        public static object ExportAsymmetricParameters(AsymmetricAlgorithm algorithm, bool includePrivate) {
            object parameters;
            if (algorithm is RSACryptoServiceProvider) {
                parameters = ((RSACryptoServiceProvider)algorithm).ExportParameters(includePrivate);
            } else if (algorithm is DSACryptoServiceProvider) {
                parameters = ((DSACryptoServiceProvider)algorithm).ExportParameters(includePrivate);
            } else if (algorithm is EcdsaCngAlgorithm) {
                parameters = ((EcdsaCngAlgorithm)algorithm).ExportKey(includePrivate);
            } else if (algorithm is RsaProvider) {
                parameters = ((RsaProvider)algorithm).ExportParameters(includePrivate);
            } else if (algorithm is DsaWrapperAlgorithm) {
                parameters = ((DsaWrapperAlgorithm)algorithm).ExportKey(includePrivate);
            } else if (algorithm is ParameterExportAlgorithm) {
                parameters = ((ParameterExportAlgorithm)algorithm).ExportKeyParameters(includePrivate);
            } else if (algorithm is EcdsaManagedAlgorithm) {
                parameters = ((EcdsaManagedAlgorithm)algorithm).ExportKey(includePrivate);
            } else {
                throw new CryptographicException("Invalid asymmetric algorithm");
            }
            return parameters;
        }

        public static int GetHashSize(HashAlgorithm hash) {
            return hash.HashSize;
        }

        public static int GetHashSizeByName(string name) {
            // Lower-casing with the invariant culture lets "SHA-256" and "Sha256" match while
            // keeping the result independent of the current culture. A null name throws
            // NullReferenceException here.
            name = name.ToLower(CultureInfo.InvariantCulture);
            int bits;
            // Sizes are in bits. Each HMAC name maps to the size of its underlying hash, and
            // md5sha1 gives 288, the 128 bits of MD5 plus the 160 of SHA-1. Only names spelled
            // exactly as listed match, so "sha-1" or "sha3-256" fall through to -1.
            if (name.Equals("sha1"))
                bits = 160;
		    else if (name.Equals("sha256") || name.Equals("sha-256"))
                bits = 256;
		    else if (name.Equals("sha224") || name.Equals("sha-224"))
                bits = 224;
		    else if (name.Equals("sha384") || name.Equals("sha-384"))
                bits = 384;
		    else if (name.Equals("sha512") || name.Equals("sha-512"))
                bits = 512;
		    else if (name.Equals("sha512_224"))
                bits = 224;
		    else if (name.Equals("sha512_256"))
                bits = 256;
		    else if (name.Equals("md2") || name.Equals("md4") || name.Equals("md5"))
                bits = 128;
		    else if (name.Equals("ripemd160") || name.Equals("hmacripemd160"))
                bits = 160;
		    else if (name.Equals("md5sha1"))
                bits = 288;
		    else if (name.Equals("hmacmd5"))
                bits = 128;
		    else if (name.Equals("hmacsha1"))
                bits = 160;
		    else if (name.Equals("hmacsha256"))
                bits = 256;
		    else if (name.Equals("hmacsha384"))
                bits = 384;
		    else if (name.Equals("hmacsha512"))
                bits = 512;
		    else if (name.Equals("hmacsha224"))
                bits = 224;
		    else if (name.Equals("sha3_224"))
                bits = 224;
		    else if (name.Equals("sha3_256"))
                bits = 256;
		    else if (name.Equals("sha3_384"))
                bits = 384;
		    else if (name.Equals("sha3_512"))
                bits = 512;
            else
                bits = -1;
            // -1 means the name was not recognized; callers must check for it before using the
            // value as a length.
            return bits;
        }

        /// <summary>
        /// Reads the result of the last finished computation of that hash object; no hashing
        /// happens here.
        /// </summary>
        public static byte[] GetHashValue(HashAlgorithm hash) {
            return hash.Hash;
        }

        public static void SetHmacKey(KeyedHashAlgorithm hmac, byte[] key) {
            hmac.Key = key;
        }

        public static SymmetricAlgorithm CreateSymmetricAlgorithm(string name) {
            // Only the first capture group, the algorithm name itself, is passed on; key size,
            // -ede and -cbc or -ecb suffixes in the name are matched but dropped, so the caller
            // sets mode and key size separately, for example with SetCipherMode and SetKeySize.
            RegexMatch match = SymmetricNamePattern.Match(name);
            SymmetricAlgorithm ret;
            if (match.Succeeded()) {
				ret = AlgorithmProviderFactory.GetDefault().CreateSymmetric(match.GroupValue(1));
            } else {
                // A name the pattern does not match at all is reported with the caller's original
                // text in the message.
                throw new CryptographicException("Symmetric algorithm \"" + name + "\" is not supported.");
            }
            return ret;
        }

        /// <summary>
        /// Same matching as CreateSymmetricAlgorithm, but the factory comes from GetForSelector
        /// instead of GetDefault. CreateKeyedHashAlgorithmWithProvider passes 1 or 2 as the
        /// selector for useManaged false or true.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricAlgorithmWithSelector(string name, int selector) {
            RegexMatch match = SymmetricNamePattern.Match(name);
            SymmetricAlgorithm ret;
            if (match.Succeeded()) {
				ret = AlgorithmProviderFactory.GetForSelector(selector).CreateSymmetric(match.GroupValue(1));
            } else {
                throw new CryptographicException("Symmetric algorithm \"" + name + "\" is not supported.");
            }
            return ret;
        }

        public static RandomNumberGenerator CreateRandomGenerator() {
            // When ConnectionBase.RandomGeneratorKind is 2 a "hash_drbg" generator is requested instead of "RNG".
            return AlgorithmProviderFactory.GetDefault().CreateRandom(ConnectionBase.RandomGeneratorKind == 2 ? "hash_drbg" : "RNG");
        }

        /// <summary>
        /// Turns a CryptographicException from the factory into a null result; exceptions of any
        /// other type still propagate.
        /// </summary>
        public static RandomNumberGenerator CreateRandomGeneratorOrNull() {
            RandomNumberGenerator rng = null;
            try {
                rng = CryptoHelpers.CreateRandomGenerator();
            } catch (CryptographicException) {
            }
            return rng;
        }

        /// <summary>
        /// Each call makes a new hash object from the default factory; CreateNamedHashAlgorithm
        /// below does exactly the same.
        /// </summary>
        public static HashAlgorithm CreateHashAlgorithm(string name) {
            return AlgorithmProviderFactory.GetDefault().CreateHash(name);
        }

        public static HashAlgorithm CreateNamedHashAlgorithm(string name) {
            return AlgorithmProviderFactory.GetDefault().CreateHash(name);
        }

        /// <summary>
        /// A new hash object is created per call, so no state carries over between calls. The .NET
        /// ComputeHash throws ArgumentException when offset and count fall outside data.
        /// </summary>
        public static byte[] ComputeNamedHash(string hashName, byte[] data, int offset, int count) {
            HashAlgorithm hash = CryptoHelpers.CreateHashAlgorithm(hashName);
            return hash.ComputeHash(data, offset, count);
        }

        public static byte[] ComputeHashOfBytes(string hashName, byte[] data) {
            // Hashes the whole array; a null data throws NullReferenceException on data.Length
            // before any hashing.
            return CryptoHelpers.ComputeNamedHash(hashName, data, 0, data.Length);
        }

        public static KeyedHashAlgorithm CreateKeyedHashAlgorithm(string name) {
            return AlgorithmProviderFactory.GetDefault().CreateKeyedHash(name);
        }

        public static KeyedHashAlgorithm CreateKeyedHashAlgorithmWithProvider(string name, bool useManaged) {
            // true selects factory 2 and false factory 1 through GetForSelector, unlike
            // CreateKeyedHashAlgorithm, which always uses the default factory.
            return AlgorithmProviderFactory.GetForSelector(useManaged ? 2 : 1).CreateKeyedHash(name);
        }

        public static AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name) {
            return AlgorithmProviderFactory.GetDefault().CreateAsymmetric(name);
        }

        /// <summary>
        /// Since the fill goes through CopyNonZeroRandom, every byte of the result lies in 1..255,
        /// never 0. A count of 0 gives an empty array; a negative count throws OverflowException
        /// from the array allocation.
        /// </summary>
        public static byte[] GenerateRandomBytes(int count) {
            byte[] buffer = new byte[count];
            FillRandomRange(buffer, 0, count);
            return buffer;
        }

        public static void FillRandomBytes(byte[] buffer) {
            FillRandomRange(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Uses the caller's generator for the whole buffer, and like the other fills in this class
        /// it writes only nonzero bytes.
        /// </summary>
        public static void FillWithRandom(RandomNumberGenerator rng, byte[] buffer) {
			CryptoHelpers.CopyNonZeroRandom(rng, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// A new generator is requested for each call, its kind chosen by
        /// ConnectionBase.RandomGeneratorKind at that moment.
        /// </summary>
        public static void FillRandomRange(byte[] buffer, int offset, int len) {
			CryptoHelpers.CopyNonZeroRandom(CryptoHelpers.CreateRandomGeneratorOrNull(), buffer, offset, len);
        }

        public static void CopyNonZeroRandom(RandomNumberGenerator rng, byte[] buffer, int offset, int len) {
            // len is clamped to the room left after offset: for a 10-byte buffer, offset 4 and len
            // 8, only 6 bytes are written. If offset is past the end the clamped len is negative
            // and the next allocation throws OverflowException.
            len = Math.Min(len, buffer.Length - offset);
            byte[] tmpBytes = new byte[len];
            // GetNonZeroBytes fills the whole temporary array with values 1..255; going through it
            // rather than writing into buffer directly leaves the bytes before offset and after
            // offset + len untouched.
            rng.GetNonZeroBytes(tmpBytes);
            Array.Copy(tmpBytes, 0, buffer, offset, len);
        }

        /// <summary>
        /// Uses no PSS; RSA keys are signed through the scheme that takes the hash name.
        /// </summary>
        public static byte[] SignData(object key, byte[] data, string hashName) {
            return SignDataCore(key, data, hashName, false);
        }

        /// <summary>
        /// For an EccKey where IsEdwardsCurve() is true and PacketUtil.HasNoText accepts the name, the raw data is
        /// signed directly by EdDSA with no prehash. A CNG EdDSA provider is rejected. Every other
        /// key is hashed with the named algorithm and then signed.
        /// </summary>
        public static byte[] SignDataCore(object key, byte[] data, string hashName, bool usePss) {
            if (key is EccKey) {
                EccKey eccKey = (EccKey)key;
                if (eccKey.IsEdwardsCurve() && PacketUtil.HasNoText(hashName)) {
                    AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("EdDSA");
                    if (algorithm is EcdsaCngAlgorithm) {
                        throw new ErrorCodeException("EdDSA is not available in CNG."); 
                    }
                    EcdsaManagedAlgorithm eddsa = (EcdsaManagedAlgorithm)algorithm;
                    eddsa.ImportKey(eccKey);
                    return eddsa.SignData(data);
                }
            }
            // hashName serves twice: it names the algorithm that digests data here and is passed
            // on so the signer uses the same hash name for the signature.
            HashAlgorithm hashAlgorithm = CreateHashAlgorithm(hashName);
            byte[] hash = hashAlgorithm.ComputeHash(data);
            return SignHashCore(key, hash, hashName, usePss);
        }

        public static byte[] SignHash(object key, byte[] hash, string hashName)
        {
            return SignHashCore(key, hash, hashName, false);
        }

        public static byte[] SignHashCore(object key, byte[] hash, string hashName, bool usePss)
        {
            // Fills in the defaults for the padding path: the MGF hash is the same as hashName,
            // the salt length is -1, the option switch is off and the hash-name RSA call is used.
            return SignHashCoreWithPadding(key, hash, hashName, usePss, hashName, -1, false, true);
        }

        public static byte[] SignHashWithPadding(object key, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength, bool useSaltInERSA)
        {
            // Lets callers choose MGF hash, salt length and the option switch while still using
            // the hash-name RSA call.
            return SignHashCoreWithPadding(key, hash, hashName, usePss, mgfHashName, saltLength, useSaltInERSA, true);
        }

        /// <summary>
        /// passHashName chooses the RSA scheme that takes a hash name (true) or the PSS call
        /// (false). The name useSaltInERSA does not describe its role: it only switches a
        /// setting on the DSA and ECC providers. The hash name mgfHashName and the value saltLength go only to the
        /// non-CSP RSA paths.
        /// </summary>
        public static byte[] SignHashCoreWithPadding(object key, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength, bool useSaltInERSA, bool passHashName)
        {
            byte[] ret;
            if (key is RSAParameters) {
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("RSA");
                if (algorithm is RSACryptoServiceProvider) {
                    // The FIPS size check counts all bytes of the modulus as given, before
                    // NormalizeRsaParameters runs: a 256-byte modulus gives 2048 bits and passes,
                    // a 128-byte one gives 1024 and is rejected.
                    if (AlgorithmProviderFactory.IsFipsMode() && ((RSAParameters) key).Modulus.Length * 8 < 2048) {
                        throw new CryptographicException("Could not generate signature: FIPS mode requires that the RSA modulus size for signature generation must be 2048 bits or more, but the size is only " + (((RSAParameters)key).Modulus.Length * 8) + " bits.");
                    }
                    RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)algorithm;
                    // Unboxing copies the struct, so the normalization below changes only this
                    // local copy and the caller's key object keeps its original byte lengths.
                    RSAParameters rsaParameters = (RSAParameters)key;
                    NormalizeRsaParameters(ref rsaParameters);
                    rsaCsp.ImportParameters(rsaParameters);
                    // On this path only hash and hashName are used; usePss, mgfHashName,
                    // saltLength and passHashName have no effect.
                    ret = rsaCsp.SignHash(hash, hashName);
                } else {
                    // Every RSA algorithm that is not the CSP is cast to RsaProvider; it gets the
                    // parameters as passed, without normalization.
                    RsaProvider rsaProvider = (RsaProvider)algorithm;
                    rsaProvider.ImportParameters((RSAParameters)key);
                    if (passHashName) {
                        ret = rsaProvider.SignHashWithName(hash, hashName, usePss, mgfHashName, saltLength);
                    } else {
                        ret = rsaProvider.SignHashPss(hash, usePss, mgfHashName, saltLength);
                    }
                }
            } else if (key is DSAParameters) {
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("DSA");
                // The DSA CSP path also normalizes a local copy before import, so P, G, Y, Q and X
                // have the byte lengths NormalizeDsaParameters computes.
                if (algorithm is DSACryptoServiceProvider) {
                    DSACryptoServiceProvider dsaCsp = (DSACryptoServiceProvider)algorithm;
                    DSAParameters dsaParameters = (DSAParameters)key;
                    NormalizeDsaParameters(ref dsaParameters);
                    dsaCsp.ImportParameters(dsaParameters);
                    ret = dsaCsp.SignHash(hash, hashName);
                } else {
                    DsaWrapperAlgorithm dsaWrapper = (DsaWrapperAlgorithm)algorithm;
                    dsaWrapper.ImportKey((DSAParameters)key);
                    // With useSaltInERSA set, option 1 is turned on for this provider before
                    // signing; the CSP branch above has no such switch.
                    if (useSaltInERSA) dsaWrapper.SetOption(1);
                    ret = dsaWrapper.SignHash(hash, hashName);
                }
            } else if (key is EccKey) {
                EccKey eccKey = (EccKey)key;
                AsymmetricAlgorithm algorithm;
                // The curve decides the scheme: Edwards curves use the EdDSA provider, all others
                // ECDSA. The hash name is not used on either ECC branch.
                if (eccKey.IsEdwardsCurve()) {
                    algorithm = CreateAsymmetricAlgorithm("EdDSA");
                } else {
                    algorithm = CreateAsymmetricAlgorithm("ECDSA");
                }
                // The CNG and managed providers get the same import, the same option switch and
                // the same SignHash call.
                if (algorithm is EcdsaCngAlgorithm) {
                    EcdsaCngAlgorithm cngAlgorithm = (EcdsaCngAlgorithm)algorithm;
                    cngAlgorithm.ImportKey(eccKey);
                    if (useSaltInERSA) cngAlgorithm.SetOption(1);
                    ret = cngAlgorithm.SignHash(hash);
                } else {
                    EcdsaManagedAlgorithm managedAlgorithm = (EcdsaManagedAlgorithm)algorithm;
                    managedAlgorithm.ImportKey(eccKey);
                    if (useSaltInERSA) managedAlgorithm.SetOption(1);
                    ret = managedAlgorithm.SignHash(hash);
                }
            } else
                throw new CryptographicException("Cannot use \"" + key.ToString() + "\" algorithm for data signing.");
            return ret;
        }

        public static bool VerifyData(object key, byte[] signature, byte[] data, string hashName) {
            // Same as VerifyDataCore without PSS.
            return VerifyDataCore(key, signature, data, hashName, false);
        }

        /// <summary>
        /// Any CryptographicException is reported as false, so a malformed key or signature looks
        /// the same as a mismatch. Note the argument order: signature is the signature and data is the
        /// data.
        /// </summary>
        public static bool VerifyDataCore(object key, byte[] signature, byte[] data, string hashName, bool usePss) {
            bool ret;
            try {
                if (key is EccKey) {
                    EccKey eccKey = (EccKey)key;
                    if (eccKey.IsEdwardsCurve() && PacketUtil.HasNoText(hashName)) {
                        AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("EdDSA");
                        if (algorithm is EcdsaCngAlgorithm) {
                            throw new ErrorCodeException("EdDSA is not available in CNG."); 
                        }
                        EcdsaManagedAlgorithm eddsa = (EcdsaManagedAlgorithm)algorithm;
                        eddsa.ImportKey(eccKey);
                        // EdDSA checks the raw data itself, so no hash is computed on this path;
                        // VerifyData on the provider takes data before signature, the reverse of
                        // this method's parameters.
                        return eddsa.VerifyData(data, signature);
                    }
                }
                HashAlgorithm hashAlgorithm = CreateHashAlgorithm(hashName);
                byte[] hash = hashAlgorithm.ComputeHash(data);
                // The MGF hash defaults to hashName and the salt length to -1, and strict is
                // passed as true through VerifyHashWithPadding.
                ret = VerifyHashWithPadding(key, signature, hash, hashName, usePss, hashName, -1);
            } catch (CryptographicException) {
                ret = false;
            }
            return ret;
        }

        public static bool VerifyHash(object key, byte[] signature, byte[] hashValue, string hashName)
        {
            // Verifies without PSS, with hashName also as MGF hash, salt length -1 and strict set.
            return VerifyHashCore(key, signature, hashValue, hashName, false, hashName, -1, true);
        }

        public static bool VerifyHashWithPadding(object key, byte[] signature, byte[] hashValue, string hashName, bool usePss, string mgfHashName, int saltLength)
        {
            return VerifyHashCore(key, signature, hashValue, hashName, usePss, mgfHashName, saltLength, true);
        }

        /// <summary>
        /// signature is the signature and hashValue is the hash. Any key that is neither RSAParameters nor
        /// EccKey is cast to DSAParameters. A key of another type fails that cast with
        /// InvalidCastException, which is not caught here.
        /// </summary>
        public static bool VerifyHashCore(object key, byte[] signature, byte[] hashValue, string hashName, bool usePss, string mgfHashName, int saltLength, bool strict)
        {
            bool ret;
            try {
                if (key is RSAParameters) {
                    AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("RSA");
                    if (algorithm is RSACryptoServiceProvider) {
                        RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)algorithm;
                        RSAParameters rsaParameters = (RSAParameters)key;
                        NormalizeRsaParameters(ref rsaParameters);
                        rsaCsp.ImportParameters(rsaParameters);
                        // The CSP expects a signature exactly as long as the modulus; PadToLength
                        // left-pads a shorter one with zeros, so a 255-byte signature for a
                        // 256-byte modulus gains one leading zero byte, while a longer one loses
                        // its leading bytes.
                        byte[] paddedSignature = PadToLength(rsaParameters.Modulus.Length, signature);
                        ret = rsaCsp.VerifyHash(hashValue, hashName, paddedSignature);
                    } else {
                        RsaProvider rsaProvider = (RsaProvider)algorithm;
                        rsaProvider.ImportParameters((RSAParameters)key);
                        // Only the RsaProvider path gets usePss, mgfHashName, saltLength and
                        // strict; the CSP path above ignores them.
                        ret = rsaProvider.VerifySignatureWithHash(hashValue, hashName, signature, usePss, mgfHashName, saltLength, strict);
                    }
                } else if (key is EccKey) {
                    // EdDSA or ECDSA is chosen from the key, as SignHashCoreWithPadding signs.
                    AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(((EccKey)key).IsEdwardsCurve() ? "EdDSA" : "ECDSA");
                    if (algorithm is EcdsaCngAlgorithm) {
                        EcdsaCngAlgorithm cngAlgorithm = (EcdsaCngAlgorithm)algorithm;
                        cngAlgorithm.ImportKey((EccKey)key);
                        // ECC verification uses only the hash and the signature; hashName, usePss
                        // and strict play no part here.
                        ret = cngAlgorithm.VerifyHash(hashValue, signature);
                    } else {
                        EcdsaManagedAlgorithm managedAlgorithm = (EcdsaManagedAlgorithm)algorithm;
                        managedAlgorithm.ImportKey((EccKey)key);
                        ret = managedAlgorithm.VerifyHash(hashValue, signature);
                    }
                } else {
                    AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("DSA");
                    if (algorithm is DSACryptoServiceProvider) {
                        DSACryptoServiceProvider dsaCsp = (DSACryptoServiceProvider)algorithm;
                        // Unboxing to DSAParameters copies the struct, so the normalization
                        // changes only this local copy.
                        DSAParameters dsaParameters = (DSAParameters) key;
                        NormalizeDsaParameters(ref dsaParameters);
                        dsaCsp.ImportParameters(dsaParameters);
                        // The CSP takes r and s side by side, each as long as Q, so the signature
                        // is padded or trimmed to twice the normalized Q length: for P below 2048
                        // bits Q is 20 bytes and the signature becomes 40 bytes.
                        byte[] paddedSignature = PadToLength(dsaParameters.Q.Length * 2, signature);
                        ret = dsaCsp.VerifyHash(hashValue, hashName, paddedSignature);
                    } else {
                        DsaWrapperAlgorithm dsaWrapper = (DsaWrapperAlgorithm)algorithm;
                        dsaWrapper.ImportKey((DSAParameters) key);
                        ret = dsaWrapper.VerifyHash(hashValue, hashName, signature);
                    }
                }
            } catch (CryptographicException) {
                // A CryptographicException from any provider is reported as a failed check.
                ret = false;
            }
            return ret;
        }

        public static byte[] Encrypt(object key, byte[] data, bool useOaep)
        {
            // No OAEP label, hash or MGF hash; these only matter on the RsaProvider path.
            return EncryptCore(key, data, useOaep, null, null, null);
        }

        public static byte[] EncryptCore(object key, byte[] data, bool useOaep, byte[] label, object hashAlgorithm, string mgfHashName)
        {
            // algorithmName only feeds the error message: it stays UNKNOWN unless the key is RSA
            // or DSA.
            string algorithmName = "UNKNOWN";
            byte[] ret;
            if (key is RSAParameters) {
                algorithmName = "RSA";
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(algorithmName);
                if (algorithm is RSACryptoServiceProvider) {
                    RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider) algorithm;
                    RSAParameters rsaParameters = (RSAParameters) key;
                    NormalizeRsaParameters(ref rsaParameters);
                    rsaCsp.ImportParameters(rsaParameters);
                    // RSACryptoServiceProvider.Encrypt uses OAEP with SHA-1 when useOaep is true
                    // and PKCS#1 v1.5 padding otherwise; label, hashAlgorithm and mgfHashName are
                    // not used on this path.
                    ret = rsaCsp.Encrypt(data, useOaep);
                } else {
                    RsaProvider rsaProvider = (RsaProvider)algorithm;
                    rsaProvider.ImportParameters((RSAParameters)key);
                    // RsaProvider gets the parameters unnormalized together with all padding
                    // settings, including any null label, hash or MGF hash.
                    ret = rsaProvider.EncryptWithPadding(data, useOaep, label, hashAlgorithm, mgfHashName);
                }
            } else {
                if (key is DSAParameters) {
                    algorithmName = "DSA";
                }
                // Only RSA keys can encrypt; a DSA key is named in the message and any other key,
                // ECC included, is reported as UNKNOWN.
                throw new CryptographicException("Algorithm \"" + algorithmName + "\" cannot be used to for public-key data encryption.");
            }
            return ret;
        }

        public static byte[] Decrypt(object key, byte[] data, bool useOaep)
        {
            // Mirror of Encrypt: null label, hash and MGF hash.
            return DecryptCore(key, data, useOaep, null, null, null);
        }

        public static byte[] DecryptCore(object key, byte[] data, bool useOaep, byte[] label, object hashAlgorithm, string mgfHashName)
        {
            string algorithmName = "UNKNOWN";
            byte[] ret;
            if (key is RSAParameters) {
                algorithmName = "RSA";
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(algorithmName);
                if (algorithm is RSACryptoServiceProvider) {
                    RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider) algorithm;
                    RSAParameters rsaParameters = (RSAParameters) key;
                    NormalizeRsaParameters(ref rsaParameters);
                    rsaCsp.ImportParameters(rsaParameters);
                    // The CSP decrypts with OAEP SHA-1 or PKCS#1 v1.5 as chosen by useOaep, and
                    // throws CryptographicException when the padding does not check out.
                    ret = rsaCsp.Decrypt(data, useOaep);
                } else {
                    RsaProvider rsaProvider = (RsaProvider)algorithm;
                    rsaProvider.ImportParameters((RSAParameters)key);
                    ret = rsaProvider.DecryptWithPadding(data, useOaep, label, hashAlgorithm, mgfHashName);
                }
            } else {
                if (key is DSAParameters) {
                    algorithmName = "DSA";
                }
                // As in EncryptCore, non-RSA keys always throw; only the algorithm named in the
                // message differs.
                throw new CryptographicException("Algorithm \"" + algorithmName + "\" cannot be used to for public-key data decryption.");
            }
            return ret;
        }

        /// <summary>
        /// iterations is the iteration count and keyLength is the output length in bytes; the builder takes bits,
        /// so 32 bytes becomes 256. In FIPS mode the work goes to the FIPS path.
        /// </summary>
        public static byte[] DeriveKeyPbkdf2(int iterations, string hashName, byte[] saltValue, byte[] passwordBytes, int keyLength)
        {
            // The path depends on AlgorithmProviderFactory.IsFipsMode at the time of the call, so
            // the same inputs can take different routes if that setting changes.
            if (AlgorithmProviderFactory.IsFipsMode()) {
                return DeriveKeyPbkdf2Fips(iterations, hashName, saltValue, passwordBytes, keyLength);
            } else {
                // A new builder is filled for each derivation and used once; DeriveKey returns the
                // derived bytes.
                KeyDerivationBuilder builder = new KeyDerivationBuilder(); 
				builder.SetHashName(hashName); 
				builder.SetKeyBits(keyLength * 8); 
				builder.SetSalt(saltValue); 
				builder.SetIterations(iterations); 
				builder.SetPassword(passwordBytes); 
				return builder.DeriveKey();
            }
        }

        private static byte[] DeriveKeyPbkdf2Fips(int iterations, string hashName, byte[] salt, byte[] password, int keyLength)
        {
            // This check runs on the third argument, which DeriveKeyPbkdf2 passes as the salt;
            // the fourth holds the password bytes.
            if (salt.Length < 16) {
                // Salt length is checked in bytes: an 8-byte salt is rejected, while 16 bytes or
                // more pass.
                throw new CryptographicException("Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + salt.Length + " bytes.");
            }
            // Off Windows NT the FIPS path always throws, even for a long enough salt. keyLength
            // goes to Pbkdf2Deriver unchanged in bytes, unlike the non-FIPS path, which multiplies
            // it by 8 for the builder.
            if (ConnectionBase.IsWindowsNT()) {
                return Pbkdf2Deriver.Derive(iterations, hashName, salt, password, keyLength);
            } else {
                throw new CryptographicException("FIPS compliant PBKDF2 is supported for Windows only.");
            }
        }

        public static byte[] DeriveSharedSecret(EccKey privateKey, EccKey peerKey)
        {
            byte[] secret;
            // Only the private key is checked for null; a null peerKey throws
            // NullReferenceException at the curve comparison.
            if (privateKey == null) {
                throw new CryptographicException("Private key is missing. Should not happen.");
            }
            // Both keys must report the same CurveOid, compared with the != operator of its type.
            if (privateKey.CurveOid != peerKey.CurveOid) {
                throw new CryptographicException("Not on the same curve. Should not happen.");
            }
            // This check reads ConnectionBase.FipsMode, while the signing and PBKDF2 code reads
            // AlgorithmProviderFactory.IsFipsMode. Under it a new CNG object imports the private
            // key and derives against the peer, with 99 and the null arguments passed as they are.
            if (ConnectionBase.FipsMode) {
                EcdsaCngAlgorithm cngAlgorithm = new EcdsaCngAlgorithm();
                cngAlgorithm.ImportKey(privateKey);
                secret = cngAlgorithm.DeriveSecret(peerKey, 99, null, null, null);
            } else {
                // Otherwise the static managed routine gets the raw private key and the peer key
                // directly, with no algorithm object.
                secret = EcdsaManagedAlgorithm.DeriveSharedSecret(privateKey.GetPrivateKey(), peerKey, false);
            }
            return secret;
        }
        
        public static object GenerateEcdhKey(int keySize)
        {
            // The provider is whatever the factory returns for "ecdh"; both branches set the size
            // first and then export with the private part included, so the boxed result carries
            // the private key.
            AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("ecdh");
            object key;
            if (algorithm is EcdsaCngAlgorithm) {
                EcdsaCngAlgorithm cngAlgorithm = (EcdsaCngAlgorithm)algorithm;
                cngAlgorithm.SetKeySize(keySize);
                key = cngAlgorithm.ExportKey(true);
            } else {
                EcdsaManagedAlgorithm managedAlgorithm = (EcdsaManagedAlgorithm)algorithm;
                managedAlgorithm.SetKeySize(keySize);
                key = managedAlgorithm.ExportKey(true);
            }
            return key;
        }

        public static byte[] ToUnsignedBytes(BigNumber number)
        {
            // Drops at most one leading zero byte from whatever ToByteArray returns.
            return StripLeadingZero(number.ToByteArray());
        }

        public static byte[] StripLeadingZero(byte[] data)
        {
            byte[] ret;
            // Only one zero byte is removed: [0, 0, 5] becomes [0, 5] and [0] becomes an empty
            // array. An empty input throws IndexOutOfRangeException on data[0], and a null input
            // NullReferenceException.
            if (data[0] == 0) {
                ret = new byte[data.Length - 1];
                Array.Copy(data, 1, ret, 0, ret.Length);
                data = ret;
            }
            // Without a leading zero the same array instance comes back, not a copy.
            return data;
        }

        public static void NormalizeDsaParameters(ref DSAParameters parameters)
        {
            // P's length is rounded to a multiple of 64 bits after adding 8: 128 bytes give (1024
            // + 8) / 64 * 64 = 1024, 129 bytes with a sign byte also give 1024, 127 bytes give
            // (1016 + 8) / 64 * 64 = 1024, and 256 bytes give 2048. So a leading sign byte is
            // dropped and a short value is padded.
            int pBits = (parameters.P.Length * 8 + 8) / 64 * 64;
            // Y, G and P all get the rounded length of P; values left null stay null.
            parameters.Y = CryptoHelpers.PadToLength(pBits / 8, parameters.Y);
            parameters.G = CryptoHelpers.PadToLength(pBits / 8, parameters.G);
            parameters.P = CryptoHelpers.PadToLength(pBits / 8, parameters.P);
            int qBits;
            // Q's width follows the size of P: below 2048 bits it is 160 bits (20 bytes); from
            // 2048 to 3071 it is 256 bits when Q already has 31 to 33 bytes and 224 bits
            // otherwise; from 3072 up it is 256 bits.
            if (pBits < 2048) {
                qBits = 160;
            } else if (pBits < 3072) {
                if (parameters.Q.Length <= 33 && parameters.Q.Length >= 31) {
                    qBits = 256;
                } else {
                    qBits = 224;
                }
            } else {
                qBits = 256;
            }
            // X is sized like Q; for a public key X is null and stays null. J, Seed and Counter
            // are not touched.
            parameters.Q = CryptoHelpers.PadToLength(qBits / 8, parameters.Q);
            parameters.X = CryptoHelpers.PadToLength(qBits / 8, parameters.X);
        }

        /// <summary>
        /// RsaKeySize.GetModulusBits gives the modulus size in bits. The modulus and D get the full length, and
        /// the CRT values get half of it. A null modulus leaves everything unchanged.
        /// </summary>
        public static void NormalizeRsaParameters(ref RSAParameters parameters)
        {
            if (parameters.Modulus == null) {
                return;
            }
            // For a 2048-bit modulus the modulus and D become 256 bytes and P, Q, DP, DQ and
            // InverseQ 128 bytes each. The Exponent is not changed, and any member left null, as
            // for a public key, stays null.
            int modulusBits = RsaKeySize.GetModulusBits(parameters);
            parameters.Modulus = CryptoHelpers.PadToLength(modulusBits / 8, parameters.Modulus);
            parameters.D = CryptoHelpers.PadToLength(modulusBits / 8, parameters.D);
            parameters.P = CryptoHelpers.PadToLength(modulusBits / 16, parameters.P);
            parameters.Q = CryptoHelpers.PadToLength(modulusBits / 16, parameters.Q);
            parameters.DQ = CryptoHelpers.PadToLength(modulusBits / 16, parameters.DQ);
            parameters.InverseQ = CryptoHelpers.PadToLength(modulusBits / 16, parameters.InverseQ);
            parameters.DP = CryptoHelpers.PadToLength(modulusBits / 16, parameters.DP);
        }

        /// <summary>
        /// Left-pads with zeros or trims leading bytes so the big-endian value fits exactly length
        /// bytes. Trimming drops bytes from the front whatever their value. Null gives null, and an
        /// array already of that length is returned as the same instance.
        /// </summary>
        public static byte[] PadToLength(int length, byte[] data)
        {
            byte[] ret;
            if (data == null) {
                ret = null;
            } else {
                // Examples: length 4 with [1, 2] gives [0, 0, 1, 2]; length 2 with [0, 1, 2] gives
                // [1, 2].
                int difference = length - data.Length;
                if (difference != 0) {
                    // data.Length + difference equals length, so a negative length throws
                    // OverflowException here.
                    byte[] resized = new byte[data.Length + difference];
                    if (difference > 0) {
                        Array.Copy(data, 0, resized, difference, data.Length);
                    } else {
                        Array.Copy(data, -difference, resized, 0, resized.Length);
                    }
                    ret = resized;
                } else {
                    ret = data;
                }
            }
            return ret;
        }

        public static int GetMinKeySize(KeySizes sizes)
        {
            return sizes.MinSize;
        }

        public static int GetMaxKeySize(KeySizes sizes)
        {
            return sizes.MaxSize;
        }

        public static int GetSkipSize(KeySizes sizes)
        {
            return sizes.SkipSize;
        }

        /// <summary>
        /// A size is valid when it lies within a range and is a whole step from its minimum. A step
        /// of 0 allows the minimum alone.
        /// </summary>
        public static bool IsValidKeySize(KeySizes[] keySizes, int keySize)
        {
            for (int i = 0; i < keySizes.Length; i++) {
                KeySizes range = keySizes[i];
                // Ranges are checked in array order and the first that accepts the size returns
                // true; an empty array gives false.
                if (keySize >= GetMinKeySize(range) && keySize <= GetMaxKeySize(range)) {
                    int offset = keySize - GetMinKeySize(range);
                    // Example: for a range of 128 to 256 with step 64, 192 gives offset 64, a
                    // whole step, and is valid; 160 gives offset 32 and is not.
                    if (GetSkipSize(range) == 0 ? offset == 0 : offset % GetSkipSize(range) == 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        public static void ThrowInvalidKeySize(KeySizes[] keySizes)
        {
            // The method always throws. min and max use 0 as not set yet, and step comes from the
            // first range with a nonzero step.
            int min = 0;
            int max = 0;
            int step = 0;
            for (int i = 0; i < keySizes.Length; i++) {
                KeySizes range = keySizes[i];
                if (min == 0 || GetMinKeySize(range) < min) {
                    min = GetMinKeySize(range);
                }
                if (max == 0 || GetMaxKeySize(range) > max) {
                    max = GetMaxKeySize(range);
                }
                if (step == 0) {
                    step = GetSkipSize(range);
                }
            }
            // Example: ranges 512 to 1024 step 64 and 2048 to 4096 step 1024 give a message of a
            // multiple of 64 bits between 512 and 4096. An empty array gives 0 for all three
            // values.
            throw new CryptographicException("Invalid key size: must be a multiple of " + step + " bits between " + min + " and " + max + ".");
        }

        /// <summary>
        /// If the first test value differs from BigNumber.One it is returned when it lies within
        /// [lower, upper], or null otherwise. While modulus is even, the method recurses with modulus halved.
        /// Otherwise it searches from the first candidate of the right form at or above lower, and
        /// returns the first value that passes IsProbablePrime(20), or null.
        /// </summary>
        private static BigNumber FindPrimeCandidate(BigNumber lower, BigNumber upper, BigNumber residue, BigNumber modulus)
        {
            // When residue and modulus share a factor, the gcd itself is the only value this
            // method can return.
            BigNumber gcd = residue.Gcd(modulus);
            BigNumber two = BigNumber.ValueOf(2L);
            if (!gcd.Equals(BigNumber.One)) {
                return lower.CompareTo(gcd) <= 0 && gcd.CompareTo(upper) <= 0 ? gcd : null;
            } else if (modulus.TestBit(0)) {
                // The recursive call passes modulus multiplied by two, which is even, so in that
                // call this branch is not taken again.
                return FindPrimeCandidate(lower, upper, BigNumber.One.Subtract(residue).Multiply(modulus).Mod(two).Add(residue), modulus.Multiply(two));
            }
            // start is the first value at or above lower that matches residue modulo modulus,
            // given a nonnegative Mod: lower 100, residue 123 and modulus 10 give 23 mod 10 = 3,
            // so start is 103.
            BigNumber start = residue.Subtract(lower).Mod(modulus).Add(lower);
            // A start beyond upper means no candidate of that form lies in range.
            if (start.CompareTo(upper) == 1) {
                return null;
            }
            CandidateSequence candidates = new CandidateSequence(start, upper, modulus);
            // Candidates come from CandidateSequence until it returns null; the first one that
            // IsProbablePrime(20) accepts is returned.
            BigNumber candidate = candidates.Next();
            while (candidate != null) {
                if (candidate.IsProbablePrime(20)) {
                    return candidate;
                }
                candidate = candidates.Next();
            }
            return null;
        }
        
        /// <summary>
        /// Tries random starting points in the range. On the 16th pass the lowest candidate is
        /// tried first, and it is returned only when the search from it finds nothing further. The
        /// upper bound of the search is capped at upper. Because the counter is never reset, the loop
        /// can run without end once the 16th pass is over.
        /// </summary>
        public static BigNumber GenerateRandomBigInteger(BigNumber lower, BigNumber upper, BigNumber residue, BigNumber modulus, Random random)
        {
            // attempt is raised at the top of each pass and equals 16 on exactly one pass.
            int attempt = 0;
            while (true) {
                BigNumber candidate;
                if ((attempt = attempt + 1) == 16) {
                    candidate = FindPrimeCandidate(lower, upper, residue, modulus);
                    if (candidate == null)
                        return null;
                    // On that pass a second search starting at the found candidate decides whether
                    // it is returned at once.
                    if (FindPrimeCandidate(candidate, upper, residue, modulus) == null)
                        return candidate;
                }
                // Rejection sampling: values of range's bit length are drawn until one is at most
                // upper - lower. With lower 1000 and upper 1100 the range is 100, so 7-bit draws
                // of 101 to 127 are repeated, and the result plus lower lies in [1000, 1100].
                BigNumber range = upper.Subtract(lower);
                do {
                    candidate = new BigNumber(range.BitLength(), random);
                } while (candidate.CompareTo(range) > 0);
                candidate = candidate.Add(lower);
                // The search window above the start spans modulus times the bit length of upper,
                // capped at upper: with modulus 6 and an 11-bit upper it reaches 66 past the
                // start.
                BigNumber searchUpper = candidate.Add(modulus.Multiply(BigNumber.ValueOf(upper.BitLength())));
                if (searchUpper.CompareTo(upper) > 0) {
                    searchUpper = upper;
                }
                // A null result, no prime found in the window, sends the loop to another random
                // start.
                candidate = FindPrimeCandidate(candidate, searchUpper, residue, modulus);
                if (candidate != null)
                    return candidate;
            }
        }

        /// <summary>
        /// Reads SEQUENCE { INTEGER r, INTEGER s } into components.R and components.S. It accepts the short length
        /// form or a long form of up to 4 bytes. Each INTEGER length must fit in one byte below
        /// 128. Returns false, and does not throw, on any malformed input.
        /// </summary>
        public static bool ParseDsaSignature(byte[] der, SignatureComponents components)
        {
            // A null array is treated as length 0 and rejected by the size check.
            int length = der == null ? 0 : der.Length;
            // Six bytes is the smallest possible input: the SEQUENCE tag and length plus the tag
            // and length byte of two empty INTEGERs.
            if (length < 6) {
                return false;
            }
            int pos = 0;
            if (der[pos++] != 48) {
                return false;
            }
            int lengthByte = der[pos++] & 255;
            int sequenceLength = 0;
            if ((lengthByte & 128) > 0) {
                // Clearing bit 7 leaves the count of length bytes that follow: 0x81 gives 1, 0x82
                // gives 2. The bytes are read big-endian, so 0x81 0x86 gives 134.
                lengthByte &= -129;
                if (lengthByte > 4) {
                    return false;
                }
                for (int index = 0; index < lengthByte; index++) {
                    if (pos >= length) {
                        return false;
                    }
                    sequenceLength = (sequenceLength << 8) | (der[pos++] & 255);
                }
            } else {
                sequenceLength = lengthByte;
            }
            // The declared SEQUENCE length is only checked against the buffer; the sizes of R and
            // S are not compared with it, and bytes after S are ignored.
            if (pos + sequenceLength > length) {
                return false;
            }
            if (der[pos++] != 2) {
                return false;
            }
            // The INTEGER length is read as one byte with no long form: a byte of 0x81 is taken as
            // 129 content bytes.
            int rLength = der[pos++] & 255;
            if (pos + rLength > length) {
                return false;
            }
            // components.R is assigned before S is checked, so on a later false return it already
            // holds the new R value while S keeps what it had.
            components.R = new byte[rLength];
            Array.Copy(der, pos, components.R, 0, rLength);
            pos += rLength;
            // At least two bytes must remain for the tag and length of S.
            if (pos + 1 >= length) {
                return false;
            }
            if (der[pos++] != 2) {
                return false;
            }
            int sLength = der[pos++] & 255;
            if (pos + sLength > length) {
                return false;
            }
            components.S = new byte[sLength];
            Array.Copy(der, pos, components.S, 0, sLength);
            return true;
        }

        public static byte[] NormalizeDerInteger(byte[] value)
        {
            byte[] ret = value;
            int length = value.Length;
            // A first byte of 128 or more would read as negative in DER, so a zero is prepended:
            // [0x80, 0x01] becomes [0x00, 0x80, 0x01]. A one-byte value such as [0x80] is left as
            // is.
            if (length > 1 && (value[0] & 255) >= 128) {
                ret = new byte[length + 1];
                Array.Copy(value, 0, ret, 1, length);
            } else if (length > 2 && value[0] == 0 && (value[1] & 255) < 128) {
                ret = new byte[length - 1];
                Array.Copy(value, 1, ret, 0, ret.Length);
            }
            return ret;
        }
        
        public static byte[] EncodeDsaSignature(byte[] r, byte[] s)
        {
            byte[] ret;
            int pos = 0;
            r = CryptoHelpers.NormalizeDerInteger(r);
            s = CryptoHelpers.NormalizeDerInteger(s);
            // The 4 covers the tag and length byte of each INTEGER. Example: 33-byte r and s give
            // 70, short form, 72 bytes in all; 65-byte r and s give 134, which has bit 7 set, so
            // the long form 0x81 followed by 134 is used for 137 bytes.
            int contentLength = r.Length + s.Length + 4;
            if ((contentLength & 128) > 0) {
                ret = new byte[contentLength + 3];
                ret[pos++] = 48;
                ret[pos++] = 129;
            } else {
                ret = new byte[contentLength + 2];
                ret[pos++] = 48;
            }
            ret[pos++] = (byte)(contentLength & 255);
            ret[pos++] = 2;
            // Each INTEGER length is written as a single byte.
            ret[pos++] = (byte)(r.Length & 255);
            Array.Copy(r, 0, ret, pos, r.Length);
            pos += r.Length;
            ret[pos++] = 2;
            ret[pos++] = (byte) (s.Length & 255);
            Array.Copy(s, 0, ret, pos, s.Length);
            return ret;
        }

        public static bool IsWeakDesKey(byte[] key)
        {
            // Checks the 8 bytes at offset 0.
            return CryptoHelpers.IsWeakDesKeyAt(key, 0);
        }

        /// <summary>
        /// Compares the 8 bytes from offset against a fixed table, byte for byte, so parity bits
        /// must match exactly. The caller must provide at least offset + 8 bytes.
        /// </summary>
        public static bool IsWeakDesKeyAt(byte[] key, int offset)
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
            byte[][] table = new byte[][] { array, array2, array3, array4, array5, array6, array7, array8, array9, array10, array11, array12};
            for (int j = 0; j < table.Length; j++) {
                bool matches = true;
                for (int k = 0; k < 8; k++) {
                    if (table[j][k] != key[k + offset]) {
                        matches = false;
                        break;
                    }
                }
                if (matches) {
                    return true;
                }
            }
            return false;
        }

        public static bool IsSemiWeakDesKey(byte[] key)
        {
            // Checks the 8 bytes at offset 0.
            return CryptoHelpers.IsSemiWeakDesKeyAt(key, 0);
        }

        /// <summary>
        /// Same byte-exact comparison as IsWeakDesKeyAt against a separate four-entry table; the
        /// caller must supply offset + 8 bytes, or indexing throws IndexOutOfRangeException.
        /// </summary>
        public static bool IsSemiWeakDesKeyAt(byte[] key, int offset)
        {
            byte[] array = new byte[] { 1, 1, 1, 1, 1, 1, 1, 1};
            byte[] array2 = new byte[] { 254, 254, 254, 254, 254, 254, 254, 254};
            byte[] array3 = new byte[] { 31, 31, 31, 31, 14, 14, 14, 14};
            byte[] array4 = new byte[] { 224, 224, 224, 224, 241, 241, 241, 241};
            byte[][] table = new byte[][] { array, array2, array3, array4};
            for (int j = 0; j < table.Length; j++) {
                bool matches = true;
                for (int k = 0; k < 8; k++) {
                    if (table[j][k] != key[k + offset]) {
                        matches = false;
                        break;
                    }
                }
                if (matches) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first capture group holds the algorithm alternatives; the later groups match
        /// optional key size, -ede and -cbc or -ecb suffixes and are not passed on by the Create
        /// methods. The alternatives ending in $ only match at the end of the input. The second
        /// constructor argument is passed as given.
        /// </summary>
        private static RegexPattern SymmetricNamePattern = new RegexPattern("((?:3|triple)?des|aes-gcm$|aes-ccm$|aes-ocb$|aes|rijndael|rc2|cast5|cast128|(?:blow|two)fish|rc4|chacha20-poly1305|chacha20|idea|salsa20|arcfour|(?:xx|x)?tea)((?<=aes)128|192|256)?((?<=arcfour)[128|256])?(?:(?<=(?:3|triple)des)-ede)?(?:-(cbc|ecb))?", 4);
    }
}
