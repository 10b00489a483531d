// The algorithm factory behind CryptoHelpers and the cipher, hash, number and key types it hands out (BCL, BouncyCastle where the BCL has none).
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace App.Cryptography {
	/// <summary>Creates algorithms by name. RSA is the Windows CSP there, else (and for selector 2) the library's own managed RsaProvider.</summary>
	sealed class AlgorithmProviderFactory {
		/// <summary>
		/// Platform uses the managed RSA provider when ConnectionBase.IsWindowsNT() returns false.
		/// On that platform it uses the CSP. Managed uses RsaProvider everywhere. Both instances
		/// are built once, when the type is initialized, and every caller shares them.
		/// </summary>
		static readonly AlgorithmProviderFactory Platform = new AlgorithmProviderFactory(!ConnectionBase.IsWindowsNT()), Managed = new AlgorithmProviderFactory(true);
		/// <summary>
		/// Only CreateAsymmetric reads this flag; every other factory method returns the same
		/// algorithm types whatever its value.
		/// </summary>
		readonly bool managed;
		AlgorithmProviderFactory(bool managed) {
			this.managed = managed;
		}
		/// <summary>
		/// The platform test behind Platform runs once, so every call returns the same RSA choice
		/// for the life of the process.
		/// </summary>
		internal static AlgorithmProviderFactory GetDefault() {
			return Platform;
		}
		/// <summary>
		/// Only selector 2 forces the managed instance; every other value, 0 and negatives
		/// included, gets Platform.
		/// </summary>
		internal static AlgorithmProviderFactory GetForSelector(int selector) {
			return selector == 2 ? Managed : Platform;
		}
		/// <summary>FIPS compliance mode: the library's own switch or the system's policy.</summary>
		internal static bool IsFipsMode() {
			// The library's flag is checked first; CryptoConfig is consulted only when that flag
			// is false.
			return ConnectionBase.FipsMode || CryptoConfig.AllowOnlyFipsAlgorithms;
		}
		/// <summary>
		/// Returned rather than thrown, so each caller can end a switch or method with throw
		/// Unsupported(...). For example, ("Hash", "sha3") gives: Hash algorithm "sha3" is not
		/// supported.
		/// </summary>
		static CryptographicException Unsupported(string kind, string name) {
			return new CryptographicException(kind + " algorithm \"" + name + "\" is not supported.");
		}
		/// <summary>A cipher by family name, as CryptoHelpers' name pattern captures it.</summary>
		internal SymmetricAlgorithm CreateSymmetric(string name) {
			// Null becomes the empty string, which matches no case and reaches the default throw.
			// Matching ignores case, so "AES" and "Rijndael" both yield Aes.Create().
			switch ((name ?? "").ToLowerInvariant()) {
				case "des": return DES.Create();
				case "3des": case "tripledes": return TripleDES.Create();
				case "aes": case "rijndael": return Aes.Create();
				case "rc2": return RC2.Create();
				// RC4 comes from the BouncyCastle-backed Rc4Algorithm below rather than from the
				// BCL.
				case "rc4": case "arcfour": return new Rc4Algorithm();
				default: throw Unsupported("Symmetric", name);
			}
		}
		internal RandomNumberGenerator CreateRandom(string name) {
			// Names are compared case-insensitively; any other name, null included, reaches the
			// throw.
			if (PacketUtil.SameIgnoreCase(name, "RNG"))
				return RandomNumberGenerator.Create();
			if (PacketUtil.SameIgnoreCase(name, "hash_drbg"))
				return new DrbgRandom();
			throw Unsupported("Random", name);
		}
		internal HashAlgorithm CreateHash(string name) {
			// Hyphens are stripped after lowercasing, so "SHA-256", "sha256" and "Sha-256" reach
			// the same case, and "md5-sha1" becomes "md5sha1". Each result wraps a BouncyCastle
			// digest.
			switch ((name ?? "").ToLowerInvariant().Replace("-", "")) {
				case "md2": return new Md2Hash();
				case "md4": return new Md4Hash();
				case "md5": return new Md5Hash();
				case "sha1": return new Sha1Hash();
				case "sha224": return new Sha224Hash();
				case "sha256": return new Sha256Hash();
				case "sha384": return new Sha384Hash();
				case "sha512": return new Sha512Hash();
				case "ripemd160": return new Ripemd160Hash();
				case "md5sha1": return new Md5Sha1Hash();
				default: throw Unsupported("Hash", name);
			}
		}
		internal KeyedHashAlgorithm CreateKeyedHash(string name) {
			// Hyphens are not removed here as they are in CreateHash, so "HMAC-SHA256" is rejected
			// while "HmacSha256" is accepted.
			switch ((name ?? "").ToLowerInvariant()) {
				case "hmacmd5": return new HMACMD5();
				case "hmacsha1": return new HMACSHA1();
				case "hmacsha256": return new HMACSHA256();
				case "hmacsha384": return new HMACSHA384();
				case "hmacsha512": return new HMACSHA512();
				case "hmacripemd160": return new HMACRIPEMD160();
				default: throw Unsupported("Keyed hash", name);
			}
		}
		/// <summary>RSA and DSA; elliptic-curve algorithms have no provider in this build.</summary>
		internal AsymmetricAlgorithm CreateAsymmetric(string name) {
			// Only the RSA case depends on the managed flag; DSA is always the CSP class.
			if (PacketUtil.SameIgnoreCase(name, "RSA"))
				return managed ? (AsymmetricAlgorithm)new RsaProvider() : new RSACryptoServiceProvider();
			if (PacketUtil.SameIgnoreCase(name, "DSA"))
				return new DSACryptoServiceProvider();
			throw Unsupported("Asymmetric", name);
		}
	}

	/// <summary>A cipher that takes its key and IV through its own setters, without the BCL's size checks.</summary>
	abstract class KeyIvAlgorithm : SymmetricAlgorithm {
		/// <summary>
		/// The clone keeps later changes to the caller's array out of the stored IV. Writing
		/// IVValue directly skips the base IV setter's length check against BlockSize. A null iv
		/// throws on Clone.
		/// </summary>
		internal void SetRawIV(byte[] iv) {
			IVValue = (byte[])iv.Clone();
		}
		internal void SetRawKey(byte[] key) {
			KeyValue = (byte[])key.Clone();
			// The bit count follows the actual length: a 5-byte key gives 40 bits. KeySize then
			// reports what was stored, without any check against LegalKeySizes.
			KeySizeValue = key.Length * 8;
		}
	}

	/// <summary>RC4 (BouncyCastle's engine); each transform keeps its key stream across calls.</summary>
	sealed class Rc4Algorithm : KeyIvAlgorithm {
		public Rc4Algorithm() {
			// 40 to 2048 bits in 8-bit steps, that is 5 to 256 key bytes.
			LegalKeySizesValue = new[] { new KeySizes(40, 2048, 8) };
			LegalBlockSizesValue = new[] { new KeySizes(8, 8, 0) };
			// A one-byte block lets the cipher take any input length with no padding.
			BlockSizeValue = 8;
			KeySizeValue = 128;
			FeedbackSizeValue = 8;
		}
		/// <summary>
		/// The iv is ignored. Each call builds a new transform, so its key stream starts again from
		/// the key.
		/// </summary>
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
			return new StreamTransform(key);
		}
		/// <summary>
		/// Same as the encryptor, because RC4 XORs the same key stream in both directions.
		/// StreamTransform therefore always initializes the engine with forEncryption true.
		/// </summary>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
			return new StreamTransform(key);
		}
		public override void GenerateKey() {
			// With the default 128 bits this draws 16 random bytes. KeySizeValue is left as it
			// was.
			KeyValue = CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8);
		}
		public override void GenerateIV() {
			// RC4 uses no IV, so the IV is set to the shared empty array.
			IVValue = ConnectionBase.EmptyBytes;
		}
		sealed class StreamTransform : ICryptoTransform {
			/// <summary>
			/// The engine keeps its state between TransformBlock calls, so consecutive calls
			/// continue one key stream. That state is why CanReuseTransform returns false.
			/// </summary>
			readonly RC4Engine engine = new RC4Engine();
			public StreamTransform(byte[] key) {
				engine.Init(true, new KeyParameter(key));
			}
			public int InputBlockSize { get { return 1; } }
			public int OutputBlockSize { get { return 1; } }
			public bool CanTransformMultipleBlocks { get { return true; } }
			public bool CanReuseTransform { get { return false; } }
			/// <summary>
			/// Exactly count bytes are processed and written from outputOffset on, so output needs
			/// room for count bytes there.
			/// </summary>
			public int TransformBlock(byte[] input, int offset, int count, byte[] output, int outputOffset) {
				engine.ProcessBytes(input, offset, count, output, outputOffset);
				return count;
			}
			/// <summary>
			/// The result has exactly count bytes, so count 0 gives an empty array. The engine is
			/// not reset afterwards.
			/// </summary>
			public byte[] TransformFinalBlock(byte[] input, int offset, int count) {
				byte[] output = new byte[count];
				TransformBlock(input, offset, count, output, 0);
				return output;
			}
			/// <summary>
			/// The engine holds only managed state, so there is nothing to release.
			/// </summary>
			public void Dispose() {
			}
		}
	}

	/// <summary>Hash_DRBG (SP 800-90A, SHA-256) seeded from the system's generator.</summary>
	sealed class DrbgRandom : RandomNumberGenerator {
		/// <summary>
		/// A SHA-256 Hash_DRBG with no nonce and prediction resistance off, so it is not reseeded
		/// on every request.
		/// </summary>
		readonly SecureRandom drbg = new Org.BouncyCastle.Crypto.Prng.SP800SecureRandomBuilder().BuildHash(new Sha256Digest(), null, false);
		public override void GetBytes(byte[] data) {
			drbg.NextBytes(data);
		}
		public override void GetNonZeroBytes(byte[] data) {
			// The whole buffer is filled first. Then each zero byte is redrawn from 0..255 until
			// it is nonzero, which leaves each byte uniform over 1..255.
			drbg.NextBytes(data);
			for (int i = 0; i < data.Length; i++)
				while (data[i] == 0)
					data[i] = (byte)drbg.Next(256);
		}
	}

	/// <summary>A HashAlgorithm over a BouncyCastle digest.</summary>
	abstract class DigestHash : HashAlgorithm {
		/// <summary>
		/// All hashing state lives in this one digest. HashAlgorithm's ComputeHash and
		/// TransformBlock drive it through HashCore and HashFinal.
		/// </summary>
		readonly IDigest digest;
		protected DigestHash(IDigest digest) {
			this.digest = digest;
			// The size in bits comes from the digest: SHA-256's 32 bytes give 256.
			HashSizeValue = digest.GetDigestSize() * 8;
		}
		public override void Initialize() {
			// Reset drops any partial input, so the next hash starts from empty.
			digest.Reset();
		}
		protected override void HashCore(byte[] data, int offset, int count) {
			digest.BlockUpdate(data, offset, count);
		}
		/// <summary>
		/// DoFinal writes the digest and resets the BouncyCastle state, so a following ComputeHash
		/// starts fresh.
		/// </summary>
		protected override byte[] HashFinal() {
			byte[] hash = new byte[digest.GetDigestSize()];
			digest.DoFinal(hash, 0);
			return hash;
		}
	}
	/// <summary>
	/// Each subclass only binds a digest; CreateHash maps names to these classes.
	/// </summary>
	sealed class Md2Hash : DigestHash { public Md2Hash() : base(new MD2Digest()) { } }
	sealed class Md4Hash : DigestHash { public Md4Hash() : base(new MD4Digest()) { } }
	sealed class Md5Hash : DigestHash { public Md5Hash() : base(new MD5Digest()) { } }
	sealed class Sha1Hash : DigestHash { public Sha1Hash() : base(new Sha1Digest()) { } }
	sealed class Sha224Hash : DigestHash { public Sha224Hash() : base(new Sha224Digest()) { } }
	sealed class Sha256Hash : DigestHash { public Sha256Hash() : base(new Sha256Digest()) { } }
	sealed class Sha384Hash : DigestHash { public Sha384Hash() : base(new Sha384Digest()) { } }
	sealed class Sha512Hash : DigestHash { public Sha512Hash() : base(new Sha512Digest()) { } }
	sealed class Ripemd160Hash : DigestHash { public Ripemd160Hash() : base(new RipeMD160Digest()) { } }
	/// <summary>MD5 then SHA-1 of the same data, 36 bytes (the TLS 1.0 signature hash).</summary>
	sealed class Md5Sha1Hash : HashAlgorithm {
		/// <summary>
		/// Two independent inner hashes, fed identical bytes.
		/// </summary>
		readonly HashAlgorithm md5 = new Md5Hash(), sha1 = new Sha1Hash();
		public Md5Sha1Hash() {
			// 288 bits are 36 bytes: 16 from MD5 followed by 20 from SHA-1.
			HashSizeValue = 288;
		}
		public override void Initialize() {
			md5.Initialize();
			sha1.Initialize();
		}
		protected override void HashCore(byte[] data, int offset, int count) {
			// With a null output buffer, TransformBlock only feeds the data and copies nothing
			// out.
			md5.TransformBlock(data, offset, count, null, 0);
			sha1.TransformBlock(data, offset, count, null, 0);
		}
		protected override byte[] HashFinal() {
			// Finishing each inner hash with an empty block fills its Hash property. Putting MD5
			// first and SHA-1 second fixes the 36-byte layout.
			md5.TransformFinalBlock(ConnectionBase.EmptyBytes, 0, 0);
			sha1.TransformFinalBlock(ConnectionBase.EmptyBytes, 0, 0);
			return PacketUtil.Concat(md5.Hash, sha1.Hash);
		}
	}

	/// <summary>Arbitrary-precision integer (BouncyCastle's) under the library's names.</summary>
	sealed class BigNumber {
		/// <summary>
		/// These instances are shared. Since value is readonly and every operation returns a new
		/// BigNumber, no caller can change them.
		/// </summary>
		internal static readonly BigNumber Zero = new BigNumber(BcBigInteger.Zero), One = new BigNumber(BcBigInteger.One);
		readonly BcBigInteger value;
		BigNumber(BcBigInteger value) {
			this.value = value;
		}
		/// <summary>
		/// The sign is -1, 0 or 1, and the magnitude is unsigned big-endian; sign 1 with bytes
		/// {0x01, 0x00} gives 256.
		/// </summary>
		public BigNumber(int sign, byte[] magnitude) : this(new BcBigInteger(sign, magnitude)) {
		}
		/// <summary>
		/// Parses decimal digits.
		/// </summary>
		public BigNumber(string digits) : this(new BcBigInteger(digits)) {
		}
		/// <summary>A probable prime of bits bits.</summary>
		public BigNumber(int bits, int certainty, Random random) : this(new BcBigInteger(bits, certainty, Secure(random))) {
		}
		/// <summary>A random number below 2^bits.</summary>
		public BigNumber(int bits, Random random) : this(new BcBigInteger(bits, Secure(random))) {
		}
		/// <summary>
		/// A SecureRandom that is passed in is used as given. Any other Random, null included, is
		/// replaced by a new SecureRandom, so a seeded System.Random never makes the result
		/// reproducible.
		/// </summary>
		static SecureRandom Secure(Random random) {
			return random as SecureRandom ?? new SecureRandom();
		}
		internal static BigNumber ValueOf(long number) { return new BigNumber(BcBigInteger.ValueOf(number)); }
		internal BigNumber Add(BigNumber other) { return new BigNumber(value.Add(other.value)); }
		internal BigNumber Subtract(BigNumber other) { return new BigNumber(value.Subtract(other.value)); }
		internal BigNumber Multiply(BigNumber other) { return new BigNumber(value.Multiply(other.value)); }
		/// <summary>
		/// Mod always returns a value from 0 up to modulus minus 1: -3 mod 5 gives 2.
		/// </summary>
		internal BigNumber Mod(BigNumber modulus) { return new BigNumber(value.Mod(modulus.value)); }
		internal BigNumber ModPow(BigNumber exponent, BigNumber modulus) { return new BigNumber(value.ModPow(exponent.value, modulus.value)); }
		internal BigNumber Pow(int exponent) { return new BigNumber(value.Pow(exponent)); }
		internal BigNumber ShiftLeft(int bits) { return new BigNumber(value.ShiftLeft(bits)); }
		internal BigNumber ModInverse(BigNumber modulus) { return new BigNumber(value.ModInverse(modulus.value)); }
		internal BigNumber Gcd(BigNumber other) { return new BigNumber(value.Gcd(other.value)); }
		internal int CompareTo(BigNumber other) { return value.CompareTo(other.value); }
		/// <summary>
		/// The sign bit is not counted: 255 has 8 bits, 256 has 9.
		/// </summary>
		internal int BitLength() { return value.BitLength; }
		internal bool TestBit(int bit) { return value.TestBit(bit); }
		internal bool IsProbablePrime(int certainty) { return value.IsProbablePrime(certainty); }
		/// <summary>Two's-complement big-endian bytes.</summary>
		internal byte[] ToByteArray() { return value.ToByteArray(); }
		/// <summary>
		/// Equality and hashing go by numeric value, so two instances built from the same number
		/// are equal and can serve as the same dictionary key.
		/// </summary>
		public override bool Equals(object other) { return other is BigNumber && value.Equals(((BigNumber)other).value); }
		public override int GetHashCode() { return value.GetHashCode(); }
		/// <summary>
		/// Decimal digits, so ToString and the string constructor round-trip.
		/// </summary>
		public override string ToString() { return value.ToString(); }
	}

	/// <summary>Walks start, start+step, … up to end; null after the last.</summary>
	sealed class CandidateSequence {
		/// <summary>
		/// Holds the value the next call returns. It becomes null once the range is past, and from
		/// then on every call returns null.
		/// </summary>
		BigNumber next;
		readonly BigNumber end, step;
		public CandidateSequence(BigNumber start, BigNumber end, BigNumber step) {
			next = start;
			this.end = end;
			this.step = step;
		}
		/// <summary>
		/// The end is inclusive: start 3, end 9, step 3 gives 3, 6, 9, then null.
		/// </summary>
		internal BigNumber Next() {
			if (next == null || next.CompareTo(end) > 0)
				return next = null;
			BigNumber current = next;
			next = next.Add(step);
			return current;
		}
	}

	/// <summary>The system's strong generator as a Random, for key generation.</summary>
	sealed class SecureRandomSource : SecureRandom {
	}

	/// <summary>PKCS #1 MGF1 mask generation with a named hash (SHA-1 by default).</summary>
	sealed class Mgf1Generator {
		/// <summary>
		/// The name is read each time GenerateMask runs, so a change applies to the next mask.
		/// </summary>
		string hashName = "sha1";
		internal void SetHashName(string name) {
			hashName = name;
		}
		internal byte[] GenerateMask(byte[] seed, int length) {
			HashAlgorithm hash = CryptoHelpers.CreateHashAlgorithm(hashName);
			byte[] mask = new byte[length];
			// The counter is appended as four big-endian bytes, so block i is Hash(seed || i).
			// With SHA-1 (20 bytes) and length 50, counters 0, 1 and 2 are hashed, and 20, 20 and
			// 10 bytes are copied.
			for (int counter = 0, done = 0; done < length; counter++) {
				byte[] block = hash.ComputeHash(PacketUtil.Concat(seed, new[] { (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter }));
				Array.Copy(block, 0, mask, done, Math.Min(block.Length, length - done));
				// done can pass length on the last block; the loop then stops, and only the
				// truncated part was copied.
				done += block.Length;
			}
			return mask;
		}
	}

	static class RsaKeySize {
		/// <summary>Modulus size in bits, whole bytes, leading zero bytes not counted.</summary>
		internal static int GetModulusBits(RSAParameters parameters) {
			// The modulus is read as unsigned, and the bit length is rounded up to whole bytes:
			// 2047 bits gives (2047+7)/8*8 = 2048.
			return (new BcBigInteger(1, parameters.Modulus).BitLength + 7) / 8 * 8;
		}
	}

	/// <summary>PBKDF2 (RFC 8018) with a named HMAC hash: the setters take hash, key bits, salt, iterations and password; DeriveKey derives.</summary>
	sealed class KeyDerivationBuilder {
		string hashName = "sha1";
		/// <summary>
		/// bits and iterations start at 0, and salt and password start as null; DeriveKey uses
		/// whatever the setters last stored.
		/// </summary>
		int bits, iterations;
		byte[] salt, password;
		internal void SetHashName(string name) { hashName = name; }
		internal void SetKeyBits(int keyBits) { bits = keyBits; }
		internal void SetSalt(byte[] value) { salt = value; }
		internal void SetIterations(int count) { iterations = count; }
		internal void SetPassword(byte[] value) { password = value; }
		internal byte[] DeriveKey() {
			// The length in bytes is bits/8, so leftover bits are dropped: 260 bits yields 32
			// bytes.
			return Pbkdf2Deriver.Derive(iterations, hashName, salt, password, bits / 8);
		}
	}

	static class Pbkdf2Deriver {
		internal static byte[] Derive(int iterations, string hashName, byte[] salt, byte[] password, int length) {
			// "sha1" maps to "SHA-1". Other names are uppercased, and SHA becomes SHA-, with the
			// double hyphen collapsed: "sha256" gives "SHA-256", and "SHA-512" gives "SHA--512"
			// and then "SHA-512". "md5" gives "MD5".
			IDigest digest = DigestUtilities.GetDigest(PacketUtil.SameIgnoreCase(hashName, "sha1") ? "SHA-1" : hashName.ToUpperInvariant().Replace("SHA", "SHA-").Replace("--", "-"));
			Org.BouncyCastle.Crypto.Generators.Pkcs5S2ParametersGenerator generator = new Org.BouncyCastle.Crypto.Generators.Pkcs5S2ParametersGenerator(digest);
			generator.Init(password, salt, iterations);
			// The generator is asked for length*8 bits, so the returned key holds exactly length
			// bytes.
			return ((KeyParameter)generator.GenerateDerivedMacParameters(length * 8)).GetKey();
		}
	}

	/// <summary>An elliptic-curve key: curve OID CurveOid, private scalar PrivateKey, public key PublicKey (an encoded point, or the raw key of X25519/X448/EdDSA).</summary>
	sealed partial class EccKey {
		/// <summary>
		/// Empty until set. DeriveSharedSecret and IsEdwardsCurve compare this exact string to
		/// choose their path.
		/// </summary>
		internal string CurveOid = "";
		internal byte[] PrivateKey, PublicKey;
		/// <summary>An Edwards curve (Ed25519, Ed448) key.</summary>
		internal bool IsEdwardsCurve() {
			// An exact string compare, so any other value, the empty default included, returns
			// false.
			return CurveOid == "1.3.101.112" || CurveOid == "1.3.101.113";
		}
		internal byte[] GetPrivateKey() {
			return PrivateKey;
		}
	}

	/// <summary>The library's managed ECDSA/EdDSA engine (its signing half is not in this build; the factory offers none); ECDH is here.</summary>
	abstract class EcdsaManagedAlgorithm : AsymmetricAlgorithm {
		internal abstract void ImportKey(EccKey key);
		internal abstract object ExportKey(bool includePrivate);
		internal abstract byte[] SignData(byte[] data);
		internal abstract bool VerifyData(byte[] data, byte[] signature);
		internal abstract byte[] SignHash(byte[] hash);
		internal abstract bool VerifyHash(byte[] hash, byte[] signature);
		internal abstract void SetOption(int option);
		internal abstract void SetKeySize(int keySize);
		/// <summary>ECDH of a private scalar with the peer's public key on the peer's curve: the shared x, or with fullPoint the whole uncompressed point.</summary>
		internal static byte[] DeriveSharedSecret(byte[] privateKey, EccKey peer, bool fullPoint) {
			byte[] secret;
			// These two OIDs select the RFC 7748 routines, which take raw key bytes rather than an
			// encoded point. fullPoint has no effect on this path.
			if (peer.CurveOid == "1.3.101.110" || peer.CurveOid == "1.3.101.111") {
				bool x25519 = peer.CurveOid == "1.3.101.110";
				secret = new byte[x25519 ? 32 : 56];
				bool ok = x25519 ? Org.BouncyCastle.Math.EC.Rfc7748.X25519.CalculateAgreement(privateKey, 0, peer.PublicKey, 0, secret, 0) : Org.BouncyCastle.Math.EC.Rfc7748.X448.CalculateAgreement(privateKey, 0, peer.PublicKey, 0, secret, 0);
				// BouncyCastle reports an all-zero agreement result as false; that is turned into
				// an exception instead of a secret.
				if (!ok)
					throw new CryptographicException("ECDH failed: the peer's key is invalid.");
				return secret;
			}
			// Any other OID is looked up among BouncyCastle's named curves; an OID the table does
			// not know gives null.
			Org.BouncyCastle.Asn1.X9.X9ECParameters curve = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByOid(new Org.BouncyCastle.Asn1.DerObjectIdentifier(peer.CurveOid));
			if (curve == null)
				throw new CryptographicException("Unknown curve " + peer.CurveOid + ".");
			// The peer's encoded point is decoded and multiplied by the private scalar, read as
			// unsigned big-endian. Normalize makes the point affine, so its x coordinate can be
			// read.
			Org.BouncyCastle.Math.EC.ECPoint shared = curve.Curve.DecodePoint(peer.PublicKey).Multiply(new BcBigInteger(1, privateKey)).Normalize();
			if (shared.IsInfinity)
				throw new CryptographicException("ECDH failed: the shared point is at infinity.");
			// fullPoint returns the uncompressed encoding, 0x04 then x then y; otherwise only x is
			// returned, at the curve's field length.
			return fullPoint ? shared.GetEncoded(false) : shared.AffineXCoord.GetEncoded();
		}
	}

	/// <summary>A provider's asymmetric algorithm that exports its parameters in its own form.</summary>
	abstract class ParameterExportAlgorithm : AsymmetricAlgorithm {
		internal abstract object ExportKeyParameters(bool includePrivate);
	}

	/// <summary>r and s of a DSA or ECDSA signature.</summary>
	sealed class SignatureComponents {
		/// <summary>
		/// Raw bytes of each integer, with no signature encoding applied.
		/// </summary>
		internal byte[] R, S;
	}

	sealed partial class RegexPattern {
		/// <summary>Flag 4 matches without regard to case.</summary>
		public RegexPattern(string pattern, int flags) {
			// Only flag bit 4 is read; any other bits leave the options at None.
			regex = new System.Text.RegularExpressions.Regex(pattern, (flags & 4) != 0 ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None);
		}
	}

	static partial class DictionaryUtil {
		internal static void ArrayCopy(byte[] source, int sourceIndex, byte[] destination, int destinationIndex, int length) {
			// With Array.Copy, overlapping ranges in one array copy as if through a temporary
			// buffer.
			Array.Copy(source, sourceIndex, destination, destinationIndex, length);
		}
	}
}
