/*
 * Implements RSA encryption, decryption, signing and verification by subclassing the platform RSA
 * base class and doing the arithmetic with BigNumber. ApplyPublicKey and ApplyPrivateKey hold the
 * raw modular exponentiation. The padding methods build or parse encoded blocks around those two
 * calls: PKCS#1 v1.5 for encryption and signatures, OAEP, and PSS, using MGF1 masks and DigestInfo
 * prefixes chosen from the hash. All of them read the same eight key fields, which
 * ImportParameters replaces as a group and which the export methods fill with a fresh key pair
 * when no modulus is set. The public entry points choose a padding from a flag and delegate to the
 * internal encode, decode, sign or verify method.
 */
using System;
using System.Security.Cryptography;
using System.Globalization;


namespace App.Cryptography
{
    
    /// <summary>
    /// Key size lives in the base-class KeySizeValue. It starts at 1024 and is used by key
    /// generation and by ApplyPublicKey's output length until ImportParameters sets it to the
    /// imported modulus bit length.
    /// </summary>
    internal sealed class RsaProvider : System.Security.Cryptography.RSA 
    {
        /// <summary>
        /// Picks the DigestInfo prefix by testing the runtime type of the hash in a fixed order,
        /// and throws for a type that matches none. SignPkcs1 and VerifyPkcs1 treat the last byte
        /// of the returned prefix as the expected digest length.
        /// </summary>
        private static byte[] GetDigestInfoPrefix(HashAlgorithm hash) 
        {
            if (hash is Md5Hash) 
            {
                return Md5Prefix;
            }
            if (hash is Md2Hash) 
            {
                return Md2Prefix;
            }
            if (hash is Sha1Hash) 
            {
                return Sha1Prefix;
            }
            if (hash is Sha224Hash) 
            {
                return Sha224Prefix;
            }
            if (hash is Sha256Hash) 
            {
                return Sha256Prefix;
            }
            if (hash is Sha384Hash) 
            {
                return Sha384Prefix;
            }
            if (hash is Sha512Hash) 
            {
                return Sha512Prefix;
            }
            if (hash is Md5Sha1Hash) 
            {
                return Md5Sha1Prefix;
            }
            if (hash is Ripemd160Hash) 
            {
                return Ripemd160Prefix;
            }
            throw new CryptographicException("Unsupported hash.");
        }
        /// <summary>
        /// The name is upper-cased with the invariant culture, so "sha256" and "SHA256" both return
        /// Sha256Prefix. A null name selects the SHA1 prefix, both "RIPEMD160" and "RIPEMD-160" are
        /// accepted, and any other name throws.
        /// </summary>
        private static byte[] GetDigestInfoPrefixByName(string name) 
        {
            if (name != null) 
            {
                name = name.ToUpper(CultureInfo.InvariantCulture);
            }
            if (name == null || name.Equals("SHA1")) 
            {
                return Sha1Prefix;
            }
            if (name.Equals("MD5")) 
            {
                return Md5Prefix;
            }
            if (name.Equals("MD2")) 
            {
                return Md2Prefix;
            }
            if (name.Equals("SHA256")) 
            {
                return Sha256Prefix;
            }
            if (name.Equals("SHA384")) 
            {
                return Sha384Prefix;
            }
            if (name.Equals("SHA512")) 
            {
                return Sha512Prefix;
            }
            if (name.Equals("SHA224")) 
            {
                return Sha224Prefix;
            }
            if (name.Equals("RIPEMD160") || name.Equals("RIPEMD-160")) 
            {
                return Ripemd160Prefix;
            }
            if (name.Equals("MD5SHA1")) 
            {
                return Md5Sha1Prefix;
            }
            throw new CryptographicException("Unsupported hash.");
        }
        /// <summary>
        /// A string is turned into an algorithm through CryptoHelpers.CreateHashAlgorithm, and a
        /// HashAlgorithm instance is returned as it is. Null throws ArgumentNullException and any
        /// other type throws ArgumentException.
        /// </summary>
        private static HashAlgorithm ResolveHashAlgorithm(object hashAlgorithm) 
        {
            if (hashAlgorithm == null) 
            {
                throw new ArgumentNullException("halg");
            }
            if (hashAlgorithm is string) 
            {
                return CryptoHelpers.CreateHashAlgorithm((string)hashAlgorithm);
            }
            if (hashAlgorithm is HashAlgorithm) 
            {
                return (HashAlgorithm)hashAlgorithm;
            }
            throw new ArgumentException("RSA requires a hash.");
        }
        /// <summary>
        /// Parameterless construction leaves key-size enforcement off, so ImportParameters accepts
        /// a modulus of any bit length.
        /// </summary>
        public RsaProvider() : 
                this(false)
        {
        }
        // Fields
        private BigNumber modulus = null;
        /// <summary>
        /// Public exponent. ApplyPublicKey refuses to run unless both this and modulus are set.
        /// </summary>
        private BigNumber exponent = null;
        /// <summary>
        /// Private exponent D. ApplyPrivateKey uses it only when the Chinese remainder values are
        /// incomplete.
        /// </summary>
        private BigNumber privateExponent = null;
        /// <summary>
        /// Key generation swaps the two primes so primeP is never smaller than primeQ; inverseQ is
        /// computed modulo primeP.
        /// </summary>
        private BigNumber primeP = null;
        private BigNumber primeQ = null;
        /// <summary>
        /// Inverse of primeQ modulo primeP, used in the Chinese remainder recombination.
        /// </summary>
        private BigNumber inverseQ = null;
        /// <summary>
        /// D reduced modulo primeP - 1; exponentQ below is the same modulo primeQ - 1.
        /// </summary>
        private BigNumber exponentP = null;
        private BigNumber exponentQ = null;
        /// <summary>
        /// When true, ImportParameters rejects a modulus whose bit length is outside
        /// LegalKeySizesValue.
        /// </summary>
        private bool enforceKeySizes = false;
        // Constructors
        public RsaProvider(bool enforceKeySizes) 
        {
            this.enforceKeySizes = enforceKeySizes;
            // Legal sizes run from 384 to 4096 bits in steps of 8. They are consulted only by
            // ImportParameters, and only when enforcement is on.
            LegalKeySizesValue = new KeySizes[] { new KeySizes(384, 4096, 8) };
            // Default size used when a key is generated on demand.
            KeySizeValue = 1024;
        }

        // Methods
        private byte[] ApplyPublicKey(byte[] data) 
        {
            // Computes data^e mod n, reading data as an unsigned big-endian integer (the sign
            // argument 1 below keeps it positive).
            if (this.modulus == null || this.exponent == null) 
            {
                throw new CryptographicException("RSA parameters not set (public key data missing).");
            }
            BigNumber input = new BigNumber(1, data);
            byte[] result = CryptoHelpers.ToUnsignedBytes(input.ModPow(this.exponent, this.modulus));
            // Shorter results are zero-filled on the left to KeySizeValue / 8 bytes. With a
            // 1024-bit key, a 126-byte result gets two leading zeros and becomes 128 bytes. A
            // result already that long is returned unchanged.
            if (result.Length < KeySizeValue / 8) 
            {
                byte[] padded = new byte[KeySizeValue / 8];
                DictionaryUtil.ArrayCopy(result, 0, padded, padded.Length - result.Length, result.Length);
                result = padded;
            }
            return result;
        }
        /// <summary>
        /// Computes data^d mod n. It prefers the Chinese remainder form and falls back to D with
        /// the modulus. The output has no fixed length, so callers right-align it in a key-length
        /// buffer or pass it through LeftPad.
        /// </summary>
        private byte[] ApplyPrivateKey(byte[] data) 
        {
            // Passes when D with the modulus, or primeP, primeQ and inverseQ, are present. The
            // Chinese remainder branch below also needs exponentP and exponentQ, so a key with
            // only the primes and inverseQ still reaches the final throw.
            bool hasPrivateKey = this.privateExponent != null && this.modulus != null || this.primeP != null && this.primeQ != null && this.inverseQ != null;
            if (!hasPrivateKey) 
            {
                throw new CryptographicException("RSA parameters not set (private key data missing).");
            }
            BigNumber input = new BigNumber(1, data);
            byte[] result;
            // Chinese remainder form: m1 = c^dP mod p, m2 = c^dQ mod q, h = (m1 - m2)·qInv mod p,
            // m = m2 + q·h. With p = 11, q = 3, d = 7, dP = 7, dQ = 1, qInv = 4 and c = 2: m1 = 7,
            // m2 = 2, h = 20 mod 11 = 9, m = 2 + 27 = 29. That equals 2^7 mod 33.
            if (this.exponentP != null && this.exponentQ != null && this.primeP != null && this.primeQ != null && this.inverseQ != null) 
            {
                BigNumber resultP = input.ModPow(this.exponentP, this.primeP);
                BigNumber resultQ = input.ModPow(this.exponentQ, this.primeQ);
                BigNumber difference = resultP.Subtract(resultQ);
                BigNumber h = difference.Multiply(this.inverseQ).Mod(this.primeP);
                BigNumber product = this.primeQ.Multiply(h);
                BigNumber combined = resultQ.Add(product);
                result = combined.ToByteArray();
            }
            else if (this.privateExponent != null && this.modulus != null) 
            {
                result = input.ModPow(this.privateExponent, this.modulus).ToByteArray();
            }
            else 
            {
                throw new CryptographicException("RSA parameters not set (private key data missing).");
            }
            // Removes at most one leading zero byte from the byte form, so callers see the value
            // starting at its first significant byte in the usual case.
            if (result[0] == 0) 
            {
                byte[] trimmed = new byte[result.Length - 1];
                Array.Copy(result, 1, trimmed, 0, trimmed.Length);
                result = trimmed;
            }
            return result;
        }
        /// <summary>
        /// Decrypts with the private key and unwraps an OAEP block laid out as 0x00 || maskedSeed
        /// || maskedDB, where DB = labelHash || zero bytes || 0x01 || message. When hashAlgorithm
        /// is null, no HashAlgorithm is resolved and the hash length defaults to 20 bytes.
        /// </summary>
        internal byte[] DecodeOaepPadding(byte[] data, byte[] label, object hashAlgorithm, string mgfHashName) 
        {
            if (data == null) 
            {
                throw new ArgumentNullException("rgb");
            }
            if (this.modulus == null) 
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int hashLength = 20;
            HashAlgorithm hash = null;
            if (hashAlgorithm != null) 
            {
                hash = ResolveHashAlgorithm(hashAlgorithm);
                hashLength = CryptoHelpers.GetHashSize(hash) / 8;
            }
            // Modulus size rounded up to whole bytes: 2048 bits gives 256, and 2047 bits also
            // gives 256.
            int keyLength = (this.modulus.BitLength() + 7) / 8;
            // The block needs a leading byte, the seed, the label hash and the 0x01 separator.
            // With a 20-byte hash the modulus must be at least 42 bytes.
            if (keyLength < 2 * hashLength + 2) 
            {
                throw new CryptographicException("RSA key too short.");
            }
            byte[] decrypted = this.ApplyPrivateKey(data);
            if (decrypted.Length > keyLength) 
            {
                throw new CryptographicException("Invalid cipher text length.");
            }
            // Right-aligns the private-key result in a key-length buffer, which restores the
            // leading zero bytes ApplyPrivateKey does not return. encoded[0] should then be zero.
            byte[] encoded = new byte[keyLength];
            Array.Copy(decrypted, 0, encoded, keyLength - decrypted.Length, decrypted.Length);
            Mgf1Generator mgf = new Mgf1Generator();
            // The MGF1 generator keeps its own default hash unless a name is given. An error while
            // setting the name is rethrown as CryptographicException with the same message.
            if (!PacketUtil.HasNoText(mgfHashName)) 
            {
                try 
                {
                    mgf.SetHashName(mgfHashName);
                }
                catch (Exception ex) 
                {
                    throw new CryptographicException(ex.Message);
                }
            }
            // The masked DB is everything after the leading byte and the seed. For keyLength 128
            // and hashLength 20 that is 107 bytes starting at offset 21.
            byte[] dataBlock = new byte[keyLength - hashLength - 1];
            Array.Copy(encoded, hashLength + 1, dataBlock, 0, keyLength - hashLength - 1);
            // Unmasking reverses the encoding order: the seed mask is derived from the masked DB
            // first, then the DB mask from the recovered seed.
            byte[] seedMask = mgf.GenerateMask(dataBlock, hashLength);
            byte[] seed = new byte[hashLength];
            for (int i = 0; i < hashLength; i++) 
            {
                seed[i] = (byte)(encoded[i + 1] ^ seedMask[i]);
            }
            byte[] dataBlockMask = mgf.GenerateMask(seed, dataBlock.Length);
            for (int i = 0; i < dataBlock.Length; i++) 
            {
                dataBlock[i] ^= dataBlockMask[i];
            }
            // Differences are OR-ed into check so the leading byte, the label hash and the
            // separator are all tested before a single throw decides.
            int check = encoded[0];
            byte[] labelHash;
            // For an empty or null label, the label hash is taken from a precomputed table chosen
            // by hash length. The final else needs a resolved hash; with no hash the default
            // length is 20, which the table covers.
            if (label == null || label.Length == 0) 
            {
                if (hashLength == 20) 
                {
                    labelHash = EmptySha1Hash;
                }
                else if (hashLength == 28) 
                {
                    labelHash = EmptySha224Hash;
                }
                else if (hashLength == 32) 
                {
                    labelHash = EmptySha256Hash;
                }
                else if (hashLength == 48) 
                {
                    labelHash = EmptySha384Hash;
                }
                else if (hashLength == 64) 
                {
                    labelHash = EmptySha512Hash;
                }
                else 
                {
                    labelHash = hash.ComputeHash(ConnectionBase.EmptyBytes);
                }
            }
            else if (hash != null) 
            {
                labelHash = hash.ComputeHash(label);
            }
            else 
            {
                // A non-empty label with no hash algorithm given is hashed with SHA1, matching the
                // 20-byte default length.
                labelHash = CryptoHelpers.CreateHashAlgorithm("SHA1").ComputeHash(label);
            }
            for (int i = 0; i < hashLength; i++) 
            {
                check |= dataBlock[i] ^ labelHash[i];
            }
            // Skips the zero bytes after the label hash. The bound is dataBlock.Length - 1, so
            // index never passes the last DB byte: with a 107-byte DB and a 20-byte hash it scans
            // positions 20 to 105 at most.
            int index = hashLength;
            while (index < keyLength - hashLength - 2 && dataBlock[index] == 0) 
            {
                index++;
            }
            // The first nonzero byte after the label hash must be exactly 0x01.
            check |= dataBlock[index] ^ 1;
            if (check != 0) 
            {
                throw new CryptographicException("Invalid cipher text length.");
            }
            // The message starts right after the separator and runs to the end of the DB. It is
            // empty when the separator is the last DB byte.
            index++;
            byte[] message = new byte[dataBlock.Length - index];
            Array.Copy(dataBlock, index, message, 0, dataBlock.Length - index);
            return message;
        }
        /// <summary>
        /// Decrypts and strips PKCS#1 v1.5 encryption padding. The message is everything after the
        /// first zero byte found from position 1 onward.
        /// </summary>
        internal byte[] DecodePkcs1Padding(byte[] data) 
        {
            if (data == null) 
            {
                throw new ArgumentNullException("rgb");
            }
            if (this.modulus == null) 
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (this.modulus.BitLength() + 7) / 8;
            // Eleven bytes is the smallest block: leading byte, type byte, eight padding bytes and
            // the separator.
            if (keyLength < 11) 
            {
                throw new CryptographicException("RSA key too short to decrypt message.");
            }
            byte[] decrypted = this.ApplyPrivateKey(data);
            if (decrypted.Length > keyLength) 
            {
                throw new CryptographicException("Invalid cipher text length.");
            }
            // ApplyPrivateKey returns the value without its leading zero byte, so decrypted[0] is
            // read as the block type. Values above 2 are rejected.
            if (decrypted[0] > 2) 
            {
                throw new CryptographicException("Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.");
            }
            // Searches for the zero separator that ends the padding.
            int index = 1;
            while (index < decrypted.Length && decrypted[index] != 0) 
            {
                index++;
            }
            // The separator must sit at index 9 or later, meaning positions 1 to 8 are all nonzero
            // padding.
            if (index < 9) 
            {
                throw new CryptographicException("Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.");
            }
            // No zero byte was found, so there is no separator and no message.
            if (index == decrypted.Length) 
            {
                throw new CryptographicException("Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.");
            }
            // With 127 decrypted bytes and the separator at index 100, the message is the 26 bytes
            // from index 101.
            byte[] message = new byte[decrypted.Length - index - 1];
            Array.Copy(decrypted, index + 1, message, 0, message.Length);
            return message;
        }
        /// <summary>
        /// label, hashAlgorithm and mgfHashName are used only on the OAEP path; PKCS#1 v1.5 ignores
        /// them.
        /// </summary>
        public byte[] DecryptWithPadding(byte[] data, bool useOaep, byte[] label, object hashAlgorithm, string mgfHashName) 
        {
            if (useOaep) 
            {
                return this.DecodeOaepPadding(data, label, hashAlgorithm, mgfHashName);
            }
            return this.DecodePkcs1Padding(data);
        }
        /// <summary>
        /// The base-class raw decryption hook here also removes PKCS#1 v1.5 padding.
        /// </summary>
        public override byte[] DecryptValue(byte[] rgb) 
        {
            return this.DecodePkcs1Padding(rgb);
        }
        /// <summary>
        /// Builds an OAEP block, masks it with MGF1 and encrypts it with the public key. padding
        /// supplies optional bytes for the gap between the label hash and the separator; null
        /// leaves that gap zero.
        /// </summary>
        internal byte[] EncodeOaepPadding(byte[] data, byte[] padding, byte[] label, object hashAlgorithm, string mgfHashName) 
        {
            if (data == null) 
            {
                throw new ArgumentNullException("rgb");
            }
            if (this.modulus == null) 
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int hashLength = 20;
            HashAlgorithm hash = null;
            if (hashAlgorithm != null) 
            {
                hash = ResolveHashAlgorithm(hashAlgorithm);
                hashLength = CryptoHelpers.GetHashSize(hash) / 8;
            }
            int keyLength = (this.modulus.BitLength() + 7) / 8;
            // The message limit is keyLength - 2·hashLength - 2. A 128-byte key with a 20-byte
            // hash allows at most 86 bytes.
            if (data.Length > keyLength - 2 * hashLength - 2) 
            {
                throw new CryptographicException("Message too long.");
            }
            // DB is keyLength - hashLength - 1 bytes long, for example 107 bytes for a 128-byte
            // key and a 20-byte hash.
            byte[] dataBlock = new byte[keyLength - hashLength - 1];
            byte[] labelHash;
            if (label == null || label.Length == 0) 
            {
                if (hashLength == 20) 
                {
                    labelHash = EmptySha1Hash;
                }
                else if (hashLength == 28) 
                {
                    labelHash = EmptySha224Hash;
                }
                else if (hashLength == 32) 
                {
                    labelHash = EmptySha256Hash;
                }
                else if (hashLength == 48) 
                {
                    labelHash = EmptySha384Hash;
                }
                else if (hashLength == 64) 
                {
                    labelHash = EmptySha512Hash;
                }
                else 
                {
                    labelHash = hash.ComputeHash(ConnectionBase.EmptyBytes);
                }
            }
            else if (hash != null) 
            {
                labelHash = hash.ComputeHash(label);
            }
            else 
            {
                labelHash = CryptoHelpers.CreateHashAlgorithm("SHA1").ComputeHash(label);
            }
            int offset = 0;
            Array.Copy(labelHash, 0, dataBlock, offset, labelHash.Length);
            offset += hashLength;
            // Length of the gap between the label hash and the separator. It is zero when the
            // message has the maximum length.
            int paddingLength = keyLength - data.Length - 2 * hashLength - 2;
            // Supplied padding bytes are copied into the gap, cut off at the gap length; bytes not
            // covered stay zero.
            if (paddingLength > 0 && padding != null) 
            {
                if (padding.Length <= paddingLength) 
                {
                    Array.Copy(padding, 0, dataBlock, offset, padding.Length);
                }
                else 
                {
                    Array.Copy(padding, 0, dataBlock, offset, paddingLength);
                }
            }
            offset += paddingLength;
            // The 0x01 separator goes after the gap and the message fills the rest of DB exactly.
            // For example, 20 + 66 + 1 + 20 = 107 bytes.
            dataBlock[offset++] = 1;
            Array.Copy(data, 0, dataBlock, offset, data.Length);
            Mgf1Generator mgf = new Mgf1Generator();
            if (!PacketUtil.HasNoText(mgfHashName)) 
            {
                try 
                {
                    mgf.SetHashName(mgfHashName);
                }
                catch (Exception ex) 
                {
                    throw new CryptographicException(ex.Message);
                }
            }
            // A fresh random seed of hashLength bytes makes each encryption of the same message
            // differ.
            byte[] seed = CryptoHelpers.GenerateRandomBytes(hashLength);
            // DB is masked with MGF1 of the seed, then the seed is masked with MGF1 of the masked
            // DB. DecodeOaepPadding undoes these two steps in reverse.
            byte[] dataBlockMask = mgf.GenerateMask(seed, dataBlock.Length);
            for (int i = 0; i < dataBlock.Length; i++) 
            {
                dataBlock[i] ^= dataBlockMask[i];
            }
            byte[] seedMask = mgf.GenerateMask(dataBlock, hashLength);
            for (int i = 0; i < hashLength; i++) 
            {
                seed[i] ^= seedMask[i];
            }
            // encoded[0] is left zero, keeping the encoded integer below the modulus.
            byte[] encoded = new byte[keyLength];
            Array.Copy(seed, 0, encoded, 1, hashLength);
            Array.Copy(dataBlock, 0, encoded, hashLength + 1, dataBlock.Length);
            return this.ApplyPublicKey(encoded);
        }
        /// <summary>
        /// Builds the block 0x00 || 0x02 || nonzero random padding || 0x00 || message and encrypts
        /// it with the public key.
        /// </summary>
        internal byte[] EncodePkcs1Padding(byte[] data) 
        {
            if (data == null) 
            {
                throw new ArgumentNullException("rgb");
            }
            if (this.modulus == null) 
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (this.modulus.BitLength() + 7) / 8;
            // Eleven bytes of overhead cap the message: a 128-byte key allows at most 117 bytes.
            if (data.Length > keyLength - 11) 
            {
                throw new CryptographicException("Message too long.");
            }
            byte[] block = new byte[keyLength];
            block[1] = 2;
            // Random bytes are written starting at index 2. The loop then turns every zero padding
            // byte into 1, so the only zero after the type byte is the separator. With keyLength
            // 128 and a 20-byte message, padding occupies 2 to 106, the separator is 107 and the
            // message is 108 to 127.
            CryptoHelpers.FillRandomRange(block, 2, keyLength - data.Length - 3);
            for (int i = 2; i < keyLength - data.Length - 1; i++) 
            {
                if (block[i] == 0) 
                {
                    block[i] = 1;
                }
            }
            Array.Copy(data, 0, block, keyLength - data.Length, data.Length);
            return this.ApplyPublicKey(block);
        }
        /// <summary>
        /// The OAEP path passes null padding, so the gap before the separator is all zeros.
        /// </summary>
        public byte[] EncryptWithPadding(byte[] data, bool useOaep, byte[] label, object hashAlgorithm, string mgfHashName) 
        {
            if (useOaep) 
            {
                return this.EncodeOaepPadding(data, null, label, hashAlgorithm, mgfHashName);
            }
            return this.EncodePkcs1Padding(data);
        }
        /// <summary>
        /// The base-class raw encryption hook here also applies PKCS#1 v1.5 padding.
        /// </summary>
        public override byte[] EncryptValue(byte[] rgb) 
        {
            return this.EncodePkcs1Padding(rgb);
        }
        /// <summary>
        /// With no key and skipGeneration false, the pair comes from the generator with a bounded
        /// first prime. With skipGeneration true, ExportParameters still generates through
        /// GenerateKeyPair because the modulus is null.
        /// </summary>
        public RSAParameters ExportOrGenerateParameters(bool includePrivateParameters, bool skipGeneration) 
        {
            if (this.modulus == null && !skipGeneration) 
            {
                this.GenerateKeyPairWithBoundedPrime();
            }
            return this.ExportParameters(includePrivateParameters);
        }
        /// <summary>
        /// Generates a key pair first when none is present, so exporting never meets a null
        /// modulus.
        /// </summary>
        public override RSAParameters ExportParameters(bool includePrivateParameters) 
        {
            if (this.modulus == null) 
            {
                this.GenerateKeyPair();
            }
            RSAParameters parameters = default(RSAParameters);
            parameters.Modulus = CryptoHelpers.ToUnsignedBytes(this.modulus);
            parameters.Exponent = CryptoHelpers.ToUnsignedBytes(this.exponent);
            if (includePrivateParameters) 
            {
                parameters.P = CryptoHelpers.ToUnsignedBytes(this.primeP);
                parameters.Q = CryptoHelpers.ToUnsignedBytes(this.primeQ);
                parameters.DP = CryptoHelpers.ToUnsignedBytes(this.exponentP);
                parameters.DQ = CryptoHelpers.ToUnsignedBytes(this.exponentQ);
                parameters.InverseQ = CryptoHelpers.ToUnsignedBytes(this.inverseQ);
                parameters.D = CryptoHelpers.ToUnsignedBytes(this.privateExponent);
            }
            return parameters;
        }
        /// <summary>
        /// Every input is parsed and checked into locals before any field changes. A rejected
        /// parameter set therefore throws before ClearKeyData and leaves the current key in place.
        /// </summary>
        public override void ImportParameters(RSAParameters parameters) 
        {
            BigNumber newModulus = null;
            BigNumber newExponent = null;
            BigNumber newPrivateExponent = null;
            if (parameters.Modulus == null) 
            {
                throw new CryptographicException("Missing RSA parameter: Modulus.");
            }
            newModulus = new BigNumber(1, parameters.Modulus);
            if (newModulus.Equals(BigNumber.Zero)) 
            {
                throw new CryptographicException("Invalid RSA parameter: Modulus cannot be zero.");
            }
            // At least one of the public exponent and D must be given; either alone is accepted.
            if (parameters.Exponent == null && parameters.D == null) 
            {
                throw new CryptographicException("Missing RSA parameters: Public or Private exponent must be present.");
            }
            if (parameters.Exponent != null) 
            {
                newExponent = new BigNumber(1, parameters.Exponent);
                if (newExponent.Equals(BigNumber.Zero)) 
                {
                    throw new CryptographicException("Invalid RSA parameter: Exponent cannot be zero.");
                }
            }
            if (parameters.D != null) 
            {
                newPrivateExponent = new BigNumber(1, parameters.D);
                if (newPrivateExponent.Equals(BigNumber.Zero)) 
                {
                    throw new CryptographicException("Invalid RSA paramete: D cannot be zero.");
                }
            }
            if (this.enforceKeySizes && !CryptoHelpers.IsValidKeySize(LegalKeySizesValue, newModulus.BitLength())) 
            {
                CryptoHelpers.ThrowInvalidKeySize(LegalKeySizesValue);
            }
            // KeySizeValue becomes the exact modulus bit length. A 2048-bit modulus sets 2048, so
            // ApplyPublicKey pads its output to 256 bytes.
            KeySizeValue = newModulus.BitLength();
            this.ClearKeyData();
            this.modulus = newModulus;
            this.exponent = newExponent;
            this.privateExponent = newPrivateExponent;
            // Null or empty arrays count as absent for the optional private components.
            if (parameters.P != null && parameters.P.Length > 0) 
            {
                this.primeP = new BigNumber(1, parameters.P);
            }
            if (parameters.Q != null && parameters.Q.Length > 0) 
            {
                this.primeQ = new BigNumber(1, parameters.Q);
            }
            // A missing DP is derived as D mod (P - 1) when D and P exist. With D = 7 and P = 11
            // that is 7 mod 10 = 7. DQ below is derived the same way.
            if (parameters.DP != null && parameters.DP.Length > 0) 
            {
                this.exponentP = new BigNumber(1, parameters.DP);
            }
            else if (this.privateExponent != null && this.primeP != null) 
            {
                this.exponentP = this.privateExponent.Mod(this.primeP.Subtract(BigNumber.One));
            }
            if (parameters.DQ != null && parameters.DQ.Length > 0) 
            {
                this.exponentQ = new BigNumber(1, parameters.DQ);
            }
            else if (this.privateExponent != null && this.primeQ != null) 
            {
                this.exponentQ = this.privateExponent.Mod(this.primeQ.Subtract(BigNumber.One));
            }
            // A missing InverseQ is derived as Q^-1 mod P. With P = 11 and Q = 3 it is 4, since
            // 3·4 = 12 ≡ 1.
            if (parameters.InverseQ != null && parameters.InverseQ.Length > 0) 
            {
                this.inverseQ = new BigNumber(1, parameters.InverseQ);
            }
            else if (this.primeP != null && this.primeQ != null) 
            {
                this.inverseQ = this.primeQ.ModInverse(this.primeP);
            }
        }
        /// <summary>
        /// Builds the signature block 0x00 || 0x01 || 0xFF bytes || 0x00 || prefix || hash, applies
        /// the private key and left-pads the result to the key length.
        /// </summary>
        private byte[] SignPkcs1(byte[] hash, byte[] prefix) 
        {
            if (hash == null) 
            {
                throw new ArgumentNullException("rgbHash");
            }
            // The prefix's last byte gives the expected hash length. An empty prefix skips this
            // check, so any hash length is signed as is.
            if (prefix.Length > 0 && hash.Length != prefix[prefix.Length - 1]) 
            {
                throw new CryptographicException("Hash size invalid.");
            }
            if (this.modulus == null) 
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (this.modulus.BitLength() + 7) / 8;
            // The block needs room for the prefix, the hash and 11 bytes of overhead.
            if (keyLength < prefix.Length + hash.Length + 11) 
            {
                throw new CryptographicException("RSA key too short to sign message.");
            }
            byte[] block = new byte[keyLength];
            block[1] = 1;
            // Md5Sha1Prefix is matched by reference. For it, the prefix byte is not written and
            // the hash follows the separator directly, ending at the last block byte.
            if (prefix != Md5Sha1Prefix) 
            {
                // With keyLength 128, a 10-byte prefix and a 20-byte hash: prefixStart = 98, 0xFF
                // fills 2 to 96, 97 stays zero as the separator, the prefix takes 98 to 107 and
                // the hash takes 108 to 127.
                int prefixStart = keyLength - prefix.Length - hash.Length;
                for (int i = 2; i < prefixStart - 1; i++) 
                {
                    block[i] = 255;
                }
                Array.Copy(prefix, 0, block, prefixStart, prefix.Length);
                Array.Copy(hash, 0, block, prefixStart + prefix.Length, hash.Length);
            }
            else 
            {
                int paddingLength = keyLength - hash.Length - 3;
                for (int i = 2; i < paddingLength + 2; i++) 
                {
                    block[i] = 255;
                }
                Array.Copy(hash, 0, block, paddingLength + 3, hash.Length);
            }
            byte[] signature = this.ApplyPrivateKey(block);
            // The private-key result may be shorter than the key, so it is zero-extended to
            // exactly keyLength bytes.
            return this.LeftPad(signature, keyLength);
        }
        /// <summary>
        /// Zero-extends data on the left to length. Data already that long or longer is returned as
        /// the same array.
        /// </summary>
        private byte[] LeftPad(byte[] data, int length) 
        {
            if (data.Length < length) 
            {
                byte[] padded = new byte[length];
                Array.Copy(data, 0, padded, length - data.Length, data.Length);
                data = padded;
            }
            return data;
        }
        /// <summary>
        /// PSS signing requires a non-empty MGF1 hash name.
        /// </summary>
        private byte[] SignPss(byte[] hash, object hashAlgorithm, string mgfHashName, int saltLength) 
        {
            if (mgfHashName == null || mgfHashName.Length == 0) 
            {
                throw new ArgumentNullException("mgf1HashAlg");
            }
            if (hash == null) 
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (this.modulus == null) 
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            // Encoding to one bit fewer than the modulus keeps the encoded integer below the
            // modulus.
            byte[] encoded = this.EncodePss(hash, hashAlgorithm, mgfHashName, this.modulus.BitLength() - 1, saltLength);
            byte[] signature = this.ApplyPrivateKey(encoded);
            int keyLength = (this.modulus.BitLength() + 7) / 8;
            return this.LeftPad(signature, keyLength);
        }
        /// <summary>
        /// EMSA-PSS encoding: H = Hash(8 zero bytes || mHash || salt), DB = zeros || 0x01 || salt,
        /// and the output is (DB xor MGF1(H)) || H || 0xBC.
        /// </summary>
        private byte[] EncodePss(byte[] hash, object hashAlgorithm, string mgfHashName, int encodedBits, int saltLength) 
        {
            HashAlgorithm hashAlg = ResolveHashAlgorithm(hashAlgorithm);
            int encodedLength = (encodedBits + 7) / 8;
            // A negative salt length means the salt takes the hash output length.
            if (saltLength < 0) 
            {
                saltLength = CryptoHelpers.GetHashSize(hashAlg) / 8;
            }
            if (encodedLength < hash.Length + saltLength + 2) 
            {
                throw new CryptographicException("RSA key too short to sign message.");
            }
            byte[] salt = new byte[0];
            if (saltLength > 0) 
            {
                salt = CryptoHelpers.GenerateRandomBytes(saltLength);
            }
            byte[] digest = new byte[hash.Length];
            byte[] zeros = new byte[8];
            // digest serves only as the output buffer for TransformBlock. The real value is read
            // from Hash after TransformFinalBlock.
            hashAlg.TransformBlock(zeros, 0, zeros.Length, digest, 0);
            hashAlg.TransformBlock(hash, 0, hash.Length, digest, 0);
            hashAlg.TransformFinalBlock(salt, 0, salt.Length);
            digest = hashAlg.Hash;
            // The DB length assumes the digest is as long as the input hash. encodedLength 256
            // with a 32-byte hash gives 223.
            int dataBlockLength = encodedLength - hash.Length - 1;
            Mgf1Generator mgf = new Mgf1Generator();
            try 
            {
                mgf.SetHashName(mgfHashName);
            }
            catch (Exception ex) 
            {
                throw new CryptographicException(ex.Message);
            }
            byte[] mask = mgf.GenerateMask(digest, dataBlockLength);
            byte[] dataBlock = new byte[dataBlockLength];
            // With a 223-byte DB and a 32-byte salt, 0x01 goes at 190 and the salt at 191 to 222;
            // earlier bytes stay zero before masking.
            dataBlock[dataBlockLength - saltLength - 1] = 1;
            Array.Copy(salt, 0, dataBlock, dataBlockLength - saltLength, saltLength);
            for (int i = 0; i < dataBlockLength; i++) 
            {
                dataBlock[i] ^= mask[i];
            }
            // Clears the top bits of the first byte so the encoding fits in modulus bits - 1. A
            // 2048-bit modulus gives topBits = 2047 & 7 = 7, so the mask is 0x7F. A 2049-bit
            // modulus gives topBits 0, and nothing is masked.
            int topBits = (this.modulus.BitLength() - 1) & 7;
            if (topBits > 0) 
            {
                dataBlock[0] &= (byte)(255 >> (8 - topBits));
            }
            byte[] encoded = new byte[dataBlockLength + digest.Length + 1];
            Array.Copy(dataBlock, 0, encoded, 0, dataBlockLength);
            Array.Copy(digest, 0, encoded, dataBlockLength, digest.Length);
            encoded[encoded.Length - 1] = 188;
            return encoded;
        }
        /// <summary>
        /// Hashes the data with the resolved algorithm and signs with PKCS#1 v1.5, taking the
        /// prefix from the hash's runtime type.
        /// </summary>
        public byte[] ComputeDataSignature(byte[] data, object hashAlgorithm) 
        {
            HashAlgorithm hash = ResolveHashAlgorithm(hashAlgorithm);
            return this.SignPkcs1(hash.ComputeHash(data), GetDigestInfoPrefix(hash));
        }
        /// <summary>
        /// hashName selects the PSS hash through ResolveHashAlgorithm, or the PKCS#1 v1.5 prefix by
        /// name.
        /// </summary>
        public byte[] SignHashWithName(byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength) 
        {
            if (usePss) 
            {
                return this.SignPss(hash, hashName, mgfHashName, saltLength);
            }
            return this.SignPkcs1(hash, GetDigestInfoPrefixByName(hashName));
        }
        /// <summary>
        /// On the PSS path, mgfHashName also serves as the message hash algorithm. Otherwise the
        /// empty prefix is used, so the given bytes are signed without a DigestInfo prefix.
        /// </summary>
        public byte[] SignHashPss(byte[] hash, bool usePss, string mgfHashName, int saltLength) 
        {
            if (usePss) 
            {
                return this.SignPss(hash, mgfHashName, mgfHashName, saltLength);
            }
            return this.SignPkcs1(hash, NoPrefix);
        }
        /// <summary>
        /// The signature must be exactly key-length bytes. The public-key result is left-padded to
        /// that length before decoding.
        /// </summary>
        private bool VerifyPss(byte[] hash, object hashAlgorithm, string mgfHashName, byte[] signature, int saltLength) 
        {
            if (hash == null) 
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (signature == null) 
            {
                throw new ArgumentNullException("rgbSignature");
            }
            if (mgfHashName == null || mgfHashName.Length == 0) 
            {
                throw new ArgumentNullException("mgf1HashAlg");
            }
            if (this.modulus == null) 
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (this.modulus.BitLength() + 7) / 8;
            if (signature.Length != keyLength) 
            {
                throw new CryptographicException("Invalid signature.");
            }
            byte[] decrypted = this.ApplyPublicKey(signature);
            return this.VerifyPssEncoding(hash, this.LeftPad(decrypted, keyLength), hashAlgorithm, mgfHashName, this.modulus.BitLength() - 1, saltLength);
        }
        /// <summary>
        /// Malformed encodings return false rather than throwing. Only an MGF1 name that cannot be
        /// set throws.
        /// </summary>
        private bool VerifyPssEncoding(byte[] hash, byte[] encoded, object hashAlgorithm, string mgfHashName, int encodedBits, int saltLength) 
        {
            HashAlgorithm hashAlg = ResolveHashAlgorithm(hashAlgorithm);
            int hashLength = hash.Length;
            int encodedLength = (encodedBits + 7) / 8;
            if (saltLength < 0) 
            {
                saltLength = CryptoHelpers.GetHashSize(hashAlg) / 8;
            }
            // The encoding needs room for the hash, the salt and two fixed bytes; otherwise
            // verification fails.
            if (encodedLength < hash.Length + saltLength + 2) 
            {
                return false;
            }
            if (encoded[encoded.Length - 1] != 188) 
            {
                return false;
            }
            int topBits = (this.modulus.BitLength() - 1) & 7;
            // Bits of the first byte above topBits must be zero. With topBits 7 only the highest
            // bit must be clear; with topBits 0 the whole first byte must be zero.
            if ((encoded[0] & (255 << topBits)) != 0) 
            {
                return false;
            }
            // Splits the encoding into the masked DB and the stored digest that follows it.
            int dataBlockLength = encodedLength - hashLength - 1;
            byte[] maskedDataBlock = new byte[dataBlockLength];
            byte[] digest = new byte[hashLength];
            Array.Copy(encoded, 0, maskedDataBlock, 0, maskedDataBlock.Length);
            Array.Copy(encoded, maskedDataBlock.Length, digest, 0, hashLength);
            Mgf1Generator mgf = new Mgf1Generator();
            try 
            {
                mgf.SetHashName(mgfHashName);
            }
            catch (Exception ex) 
            {
                throw new CryptographicException(ex.Message);
            }
            byte[] mask = mgf.GenerateMask(digest, dataBlockLength);
            byte[] dataBlock = new byte[dataBlockLength];
            for (int i = 0; i < dataBlockLength; i++) 
            {
                dataBlock[i] = (byte)(maskedDataBlock[i] ^ mask[i]);
            }
            // Clears the same top bits that EncodePss masked off.
            if (topBits > 0) 
            {
                dataBlock[0] &= (byte)(255 >> (8 - topBits));
            }
            // Skips leading zeros up to the last DB byte at most; the byte found must then be
            // 0x01.
            int index = 0;
            while (dataBlock[index] == 0 && index < dataBlockLength - 1) 
            {
                index++;
            }
            if (dataBlock[index++] != 1) 
            {
                return false;
            }
            // With a positive salt length, the bytes after the separator must equal it exactly. A
            // zero salt length skips this check.
            if (saltLength > 0 && dataBlockLength - index != saltLength) 
            {
                return false;
            }
            byte[] salt = new byte[saltLength];
            // The salt is taken from the tail of the unmasked DB.
            Array.Copy(dataBlock, dataBlockLength - saltLength, salt, 0, saltLength);
            byte[] zeros = new byte[8];
            byte[] expected = new byte[hashLength];
            // Resets the hash state before recomputing H from the zeros, the hash and the salt.
            hashAlg.Initialize();
            hashAlg.TransformBlock(zeros, 0, zeros.Length, expected, 0);
            hashAlg.TransformBlock(hash, 0, hash.Length, expected, 0);
            hashAlg.TransformFinalBlock(salt, 0, salt.Length);
            expected = hashAlg.Hash;
            // The first byte that differs from the recomputed digest fails verification.
            for (int i = 0; i < digest.Length; i++) 
            {
                if (digest[i] != expected[i]) 
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Applies the public key and left-pads, then checks 0x00 0x01 and a run of 0xFF. In strict
        /// mode it also checks the zero separator and the prefix bytes; finally it compares the
        /// hash at the tail of the block.
        /// </summary>
        private bool VerifyPkcs1(byte[] hash, byte[] prefix, byte[] signature, bool strict) 
        {
            if (hash == null) 
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (signature == null) 
            {
                throw new ArgumentNullException("rgbSignature");
            }
            // The prefix's last byte must equal the hash length, the same rule as in signing.
            if (hash.Length != prefix[prefix.Length - 1]) 
            {
                throw new CryptographicException("Invalid hash size.");
            }
            if (this.modulus == null) 
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (this.modulus.BitLength() + 7) / 8;
            if (keyLength < prefix.Length + hash.Length + 11) 
            {
                throw new CryptographicException("RSA key too short to decrypt message.");
            }
            byte[] block = this.ApplyPublicKey(signature);
            block = this.LeftPad(block, keyLength);
            if (block[0] != 0 || block[1] != 1) 
            {
                return false;
            }
            // index is the separator position; every byte from 2 up to it must be 0xFF.
            int index = keyLength - prefix.Length - hash.Length - 1;
            for (int i = 2; i < index; i++) 
            {
                if (block[i] != 255) 
                {
                    return false;
                }
            }
            // Md5Sha1Prefix, or strict set to false, skips the separator and prefix checks,
            // matching SignPkcs1, which writes no prefix for Md5Sha1Prefix.
            if (strict && prefix != Md5Sha1Prefix) 
            {
                if (block[index++] != 0) 
                {
                    return false;
                }
                for (int i = 0; i < prefix.Length; i++) 
                {
                    if (prefix[i] != block[index + i]) 
                    {
                        return false;
                    }
                }
            }
            else 
            {
                index++;
            }
            // After skipping the separator and prefix, index reaches keyLength - hash.Length, so
            // the hash is compared against the last block bytes.
            index += prefix.Length;
            for (int i = 0; i < hash.Length; i++, index++) 
            {
                if (block[index] != hash[i]) 
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// strict affects only the PKCS#1 v1.5 path; saltLength and mgfHashName affect only PSS.
        /// </summary>
        public bool VerifySignatureWithHash(byte[] hash, string hashName, byte[] signature, bool usePss, string mgfHashName, int saltLength, bool strict) 
        {
            if (usePss) 
            {
                return this.VerifyPss(hash, hashName, mgfHashName, signature, saltLength);
            }
            return this.VerifyPkcs1(hash, GetDigestInfoPrefixByName(hashName), signature, strict);
        }
        /// <summary>
        /// Drops all eight key fields; KeySizeValue keeps its value.
        /// </summary>
        public void ClearKeyData() 
        {
            this.modulus = null;
            this.exponent = null;
            this.privateExponent = null;
            this.primeP = null;
            this.primeQ = null;
            this.inverseQ = null;
            this.exponentP = null;
            this.exponentQ = null;
        }
        /// <summary>
        /// Uses public exponent 65537. primeP is drawn between 182·2^(k/2-8) and 2^(k/2)-1, which
        /// for k = 1024 is 182 shifted left 504 bits up to 2^512 - 1.
        /// </summary>
        private void GenerateKeyPairWithBoundedPrime() 
        {
            this.exponent = new BigNumber("65537");
            SecureRandomSource random = new SecureRandomSource();
            BigNumber two = BigNumber.ValueOf(2L);
            BigNumber lowerBase = BigNumber.ValueOf(182L);
            BigNumber lower = lowerBase.ShiftLeft(KeySizeValue / 2 - 8);
            BigNumber upper = two.Pow(KeySizeValue / 2).Subtract(BigNumber.One);
            this.primeP = CryptoHelpers.GenerateRandomBigInteger(lower, upper, BigNumber.Zero, BigNumber.One, random);
            // Only primeQ is redrawn on each pass. After a swap, the value first drawn into primeP
            // sits in primeQ, so a retry replaces it.
            while (true) 
            {
                this.primeQ = new BigNumber(KeySizeValue / 2, 100, random);
                if (this.primeP.CompareTo(this.primeQ) < 0) 
                {
                    BigNumber swap = this.primeP;
                    this.primeP = this.primeQ;
                    this.primeQ = swap;
                }
                this.modulus = this.primeP.Multiply(this.primeQ);
                // Retries until the product has exactly KeySizeValue bits.
                if (this.modulus.BitLength() != KeySizeValue) 
                {
                    continue;
                }
                BigNumber pMinusOne = this.primeP.Subtract(BigNumber.One);
                BigNumber qMinusOne = this.primeQ.Subtract(BigNumber.One);
                BigNumber phi = pMinusOne.Multiply(qMinusOne);
                // D exists only when 65537 is coprime to (p-1)(q-1); otherwise another q is drawn.
                if (this.exponent.Gcd(phi).Equals(BigNumber.One)) 
                {
                    this.privateExponent = this.exponent.ModInverse(phi);
                    // exponentP and exponentQ are the inverses of e modulo p - 1 and q - 1.
                    this.exponentP = this.exponent.ModInverse(pMinusOne);
                    this.exponentQ = this.exponent.ModInverse(qMinusOne);
                    this.inverseQ = this.primeQ.ModInverse(this.primeP);
                    break;
                }
            }
        }
        /// <summary>
        /// Redraws both primes on every pass. It stops once the modulus has exactly KeySizeValue
        /// bits and a private exponent of full byte length is set.
        /// </summary>
        private void GenerateKeyPair() 
        {
            this.exponent = new BigNumber("65537");
            SecureRandomSource random = new SecureRandomSource();
            while (true) 
            {
                this.primeP = new BigNumber(KeySizeValue / 2, 100, random);
                this.primeQ = new BigNumber(KeySizeValue / 2, 100, random);
                if (this.primeP.CompareTo(this.primeQ) < 0) 
                {
                    BigNumber swap = this.primeP;
                    this.primeP = this.primeQ;
                    this.primeQ = swap;
                }
                this.modulus = this.primeP.Multiply(this.primeQ);
                if (this.modulus.BitLength() == KeySizeValue) 
                {
                    BigNumber pMinusOne = this.primeP.Subtract(BigNumber.One);
                    BigNumber qMinusOne = this.primeQ.Subtract(BigNumber.One);
                    BigNumber phi = pMinusOne.Multiply(qMinusOne);
                    if (this.exponent.Gcd(phi).Equals(BigNumber.One)) 
                    {
                        this.privateExponent = this.exponent.ModInverse(phi);
                        this.exponentP = this.exponent.ModInverse(pMinusOne);
                        this.exponentQ = this.exponent.ModInverse(qMinusOne);
                        this.inverseQ = this.primeQ.ModInverse(this.primeP);
                    }
                    // D must fill KeySizeValue / 8 bytes. For 1024 bits, D needs 1017 to 1024 bits
                    // so that (bits + 7) / 8 is 128.
                    if (this.privateExponent != null && (this.privateExponent.BitLength() + 7) / 8 == KeySizeValue / 8) 
                    {
                        break;
                    }
                }
            }
        }

        // Properties
        public override string SignatureAlgorithm 
        {
            get 
            {
                // A fixed XML-signature identifier is returned whatever hash the signing calls
                // use.
                return "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            }
        }
        public override string KeyExchangeAlgorithm 
        {
            get 
            {
                return "RSA-PKCS1-KeyEx";
            }
        }

        // Destructors
        ~RsaProvider()
        {
            // The finalizer calls Dispose(false), which does nothing here.
            Dispose(false);
        }

        // Methods
        protected override void Dispose(bool disposing) 
        {
        }

        /// <summary>
        /// Label hashes that OAEP uses for a null or empty label, chosen by hash lengths 20, 28,
        /// 32, 48 and 64.
        /// </summary>
        private static byte[] EmptySha1Hash = new byte[]{218, 57, 163, 238, 94, 107, 75, 13, 50, 85, 191, 239, 149, 96, 24, 144, 175, 216, 7, 9};
        private static byte[] EmptySha224Hash = new byte[]{209, 74, 2, 140, 42, 58, 43, 201, 71, 97, 2, 187, 40, 130, 52, 196, 21, 162, 176, 31, 130, 142, 166, 42, 197, 179, 228, 47};
        private static byte[] EmptySha256Hash = new byte[]{227, 176, 196, 66, 152, 252, 28, 20, 154, 251, 244, 200, 153, 111, 185, 36, 39, 174, 65, 228, 100, 155, 147, 76, 164, 149, 153, 27, 120, 82, 184, 85};
        private static byte[] EmptySha384Hash = new byte[]{56, 176, 96, 167, 81, 172, 150, 56, 76, 217, 50, 126, 177, 177, 227, 106, 33, 253, 183, 17, 20, 190, 7, 67, 76, 12, 199, 191, 99, 246, 225, 218, 39, 78, 222, 191, 231, 111, 101, 251, 213, 26, 210, 241, 72, 152, 185, 91};
        private static byte[] EmptySha512Hash = new byte[]{207, 131, 225, 53, 126, 239, 184, 189, 241, 84, 40, 80, 214, 109, 128, 7, 214, 32, 228, 5, 11, 87, 21, 220, 131, 244, 169, 33, 211, 108, 233, 206, 71, 208, 209, 60, 93, 133, 242, 176, 255, 131, 24, 210, 135, 126, 236, 47, 99, 185, 49, 189, 71, 65, 122, 129, 165, 56, 50, 122, 249, 39, 218, 62};
        /// <summary>
        /// DigestInfo prefixes written before the hash in PKCS#1 v1.5 signatures. Signing and
        /// verification read the last byte of each as the expected hash length.
        /// </summary>
        private static byte[] Md2Prefix = new byte[]{48, 32, 48, 12, 6, 8, 42, 134, 72, 134, 247, 13, 2, 2, 5, 0, 4, 16};
        private static byte[] Md5Prefix = new byte[]{48, 32, 48, 12, 6, 8, 42, 134, 72, 134, 247, 13, 2, 5, 5, 0, 4, 16};
        private static byte[] Sha1Prefix = new byte[]{48, 33, 48, 9, 6, 5, 43, 14, 3, 2, 26, 5, 0, 4, 20};
        private static byte[] Sha256Prefix = new byte[]{48, 49, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 1, 5, 0, 4, 32};
        private static byte[] Sha384Prefix = new byte[]{48, 65, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 2, 5, 0, 4, 48};
        private static byte[] Sha512Prefix = new byte[]{48, 81, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 3, 5, 0, 4, 64};
        private static byte[] Sha224Prefix = new byte[]{48, 45, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 4, 5, 0, 4, 28};
        private static byte[] Ripemd160Prefix = new byte[]{48, 33, 48, 9, 6, 5, 43, 36, 3, 2, 1, 5, 0, 4, 20};
        /// <summary>
        /// Recognized by reference. Signing writes none of its bytes and strict verification skips
        /// the prefix comparison, but its single byte still sets the expected hash length.
        /// </summary>
        private static byte[] Md5Sha1Prefix = new byte[]{36};
        /// <summary>
        /// Empty prefix used by SignHashPss on its non-PSS path; SignPkcs1 skips the hash length
        /// check for it.
        /// </summary>
        private static byte[] NoPrefix = new byte[0];
    }

}
