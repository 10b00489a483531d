// BinaryFieldOps' scalar multiply and point decompression against BouncyCastle's named curves; Ed448Core's X448 and point encoding against RFC 7748 and RFC 8032; RsaProvider's OAEP, PSS and keys against BouncyCastle and the BCL.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using App.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using Xunit;

public class EllipticCurveTests {
	static byte[] Hex(string hex) {
		// Each byte comes from two hex digits, most significant first. For example, "0a05" gives {
		// 10, 5 }, and a trailing odd digit is dropped.
		return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
	}
	static BinaryPolynomial Words(BigInteger value, int count) {
		BinaryPolynomial result = new BinaryPolynomial();
		// The bytes are unsigned and big-endian, with no sign byte.
		byte[] bytes = value.ToByteArrayUnsigned();
		// The byte at position i from the end lands in word i/4 at shift 8*(i%4). For example,
		// 0x0102030405 gives Words[0] = 0x02030405 and Words[1] = 0x01.
		for (int i = 0; i < bytes.Length; i++)
			result.Words[i / 4] |= (uint)bytes[bytes.Length - 1 - i] << (8 * (i % 4));
		// UsedWords is forced to count whatever the value's size, so a small a or b still spans
		// the full field width with zero high words.
		result.UsedWords = count;
		return result;
	}
	static BigInteger Value(BinaryPolynomial value) {
		// The sign argument 1 reads ToBytes' output as a non-negative magnitude, so the result
		// compares directly with the library's coordinates.
		return new BigInteger(1, BinaryFieldOps.ToBytes(value));
	}
	/// <summary>
	/// This one scalar is shared by the tests and reduced modulo each curve's order before use.
	/// </summary>
	static readonly BigInteger Scalar = new BigInteger("5d9e2c41f7a3b8064ce1d9a27b5f03e8c6a14d9f2e7b3058a9c4f16d2e8b7a0139", 16);

	/// <summary>The field (prime, or reduction polynomial for code 24839), a and b in the curve's word count.</summary>
	static BinaryPolynomial[] Curve(X9ECParameters curve, int code, out int words) {
		BinaryPolynomial modulus = new BinaryPolynomial();
		// The B-233 entry (code 24839) gets a polynomial modulus built from its exponents 233 and
		// 74. A prime curve uses its characteristic in (FieldSize+31)/32 words: 8 words for P-256
		// and 12 for P-384.
		if (code == 24839)
			BinaryFieldOps.InitPolynomial(modulus, 233, 74, 0, 0);
		else
			modulus = Words(curve.Curve.Field.Characteristic, (curve.Curve.FieldSize + 31) / 32);
		// The modulus fixes the word count, so a, b and the generator coordinates are all padded
		// to the same width.
		words = modulus.UsedWords;
		return new[] { modulus, Words(curve.Curve.A.ToBigInteger(), words), Words(curve.Curve.B.ToBigInteger(), words) };
	}

	[Fact]
	public void ScalarMultiplyMatchesBouncyCastle() {
		foreach (var (name, code) in new[] { ("P-256", 24835), ("P-384", 24836), ("B-233", 24839) }) {
			X9ECParameters curve = ECNamedCurveTable.GetByName(name);
			BinaryPolynomial[] field = Curve(curve, code, out int words);
			BigInteger k = Scalar.Mod(curve.N);
			// The scalar gets its own word count from its bit length, which can be smaller than
			// the field's.
			BinaryPolynomial x = new BinaryPolynomial(), y = new BinaryPolynomial(), scalar = Words(k, (k.BitLength + 31) / 32);
			BinaryPolynomial gx = Words(curve.G.AffineXCoord.ToBigInteger(), words), gy = Words(curve.G.AffineYCoord.ToBigInteger(), words);
			// The binary routine takes a, b and the polynomial, while the prime routine takes the
			// modulus and a only. Each writes the affine result through x and y.
			if (code == 24839)
				BinaryFieldOps.BinaryScalarMultiply(gx, gy, field[1], field[2], field[0], scalar, code, ref x, ref y);
			else
				BinaryFieldOps.ScalarMultiply(gx, gy, field[0], field[1], scalar, code, ref x, ref y);
			// The expected point is computed by BouncyCastle and normalized to affine coordinates,
			// so both sides compare plain x and y.
			ECPoint expected = curve.G.Multiply(k).Normalize();
			Assert.Equal(expected.AffineXCoord.ToBigInteger(), Value(x));
			Assert.Equal(expected.AffineYCoord.ToBigInteger(), Value(y));
		}
	}

	[Fact]
	public void CompressedPointDecompresses() {
		// P-256 takes the (p+1)/4 root, P-224 the Lucas-sequence root, B-233 the half-trace solve.
		foreach (var (name, code) in new[] { ("P-256", 24835), ("P-224", 24834), ("B-233", 24839) }) {
			X9ECParameters curve = ECNamedCurveTable.GetByName(name);
			BinaryPolynomial[] field = Curve(curve, code, out int words);
			ECPoint point = curve.G.Multiply(Scalar.Mod(curve.N)).Normalize();
			byte[] compressed = point.GetEncoded(true);
			// The first byte is skipped because the remaining bytes are x. The 02 or 03 prefix
			// minus 2 gives the 0 or 1 selector passed below.
			BinaryPolynomial x = Words(new BigInteger(1, compressed, 1, compressed.Length - 1), words), y = new BinaryPolynomial();
			bool found = code == 24839
				? BinaryFieldOps.TryDecompressBinaryPoint(compressed[0] - 2, x, field[1], field[2], field[0], code, ref y)
				: BinaryFieldOps.TryDecompressPrimePoint(compressed[0] - 2, x, field[1], field[2], field[0], code, ref y);
			Assert.True(found, name);
			Assert.Equal(point.AffineYCoord.ToBigInteger(), Value(y));
		}
	}

	static byte[] X448(string scalar, string u) {
		byte[] output = new byte[56];
		// A null u means the base u = 5, written as 56 little-endian bytes: 5 followed by 55
		// zeros.
		Ed448Core.X448(Hex(scalar), u == null ? new byte[] { 5 }.Concat(new byte[55]).ToArray() : Hex(u), output);
		return output;
	}

	[Fact]
	public void X448MatchesRfc7748Vectors() {
		Assert.Equal(Hex("ce3e4ff95a60dc6697da1db1d85e6afbdf79b50a2412d7546d5f239fe14fbaadeb445fc66a01b0779d98223961111e21766282f73dd96b6f"),
			X448("3d262fddf9ec8e88495266fea19a34d28882acef045104d0d1aae121700a779c984c24f8cdd78fbff44943eba368f54b29259a4f1c600ad3",
				"06fce640fa3487bfda5f6cf2d5263f8aad88334cbd07437f020f08f9814dc031ddbdc38c19c6da2583fa5429db94ada18aa7a7fb4ef8a086"));
	}

	[Fact]
	public void X448DiffieHellmanMatchesRfc7748() {
		const string alice = "9a8f4925d1519f5775cf46b04b5800d4ee9ee8bae8bc5565d498c28dd9c9baf574a9419744897391006382a6f127ab1d9ac2d8c0a598726b";
		const string alicePublic = "9b08f7cc31b7e3e67d22d5aea121074a273bd2b83de09c63faa73d2c22c5d9bbc836647241d953d40c5b12da88120d53177f80e532c41fa0";
		const string bobPublic = "3eb7a829b0cd20f5bcfc0b599b6feccf6da4627107bdb0d4f345b43027d8b972fc3e34fb4232a13ca706dcb57aec3dae07bdc1c67bf33609";
		byte[] shared = Hex("07fff4181ac6cc95ec1c16a94a0f74d12da232ce40a77552281d282bb60c0b56fd2464c335543936521c24403085d59a449a5037514a879d");
		// The public key takes the fixed-base path (u = 5), the shared secret the ladder.
		Assert.Equal(Hex(alicePublic), X448(alice, null));
		Assert.Equal(shared, X448(alice, bobPublic));
	}

	[Fact]
	public void Ed448BasePointEncodesAndDecodes() {
		byte[] encoding = Hex("14fa30f25b790898adc8d74e2c13bdfdc4397ce61cffd33ad7c2a0051e9c78874098a36c7373ea4b62c7c9563720768824bcb66e71463f6900");
		AffinePoint state = new AffinePoint();
		Ed448Core.LoadBasePoint(state);
		ExtendedPoint basePoint = new ExtendedPoint();
		// The affine base point is converted to extended coordinates, which is the form
		// EncodePoint and the group operations use.
		Ed448Core.SetFromAffine(ref basePoint, state);
		byte[] output = new byte[57];
		Ed448Core.EncodePoint(output, basePoint);
		Assert.Equal(encoding, output);

		ExtendedPoint decoded = new ExtendedPoint();
		Assert.True(Ed448Core.DecodePoint(ref decoded, encoding));
		// Adding the base to its decoded copy must give the same encoding as the base doubled in
		// place.
		Ed448Core.AddExtendedPoints(ref decoded, basePoint);
		Ed448Core.DoubleExtended(basePoint);
		Ed448Core.EncodePoint(output, decoded);
		byte[] twice = new byte[57];
		Ed448Core.EncodePoint(twice, basePoint);
		Assert.Equal(twice, output);
	}

	[Fact]
	public void PointOffTheCurveIsRefused() {
		AffinePoint state = new AffinePoint();
		Ed448Core.LoadBasePoint(state);
		// IsOnCurve reports membership as nonzero and non-membership as zero.
		Assert.NotEqual(0, Ed448Core.IsOnCurve(state));
		// Lowering y by one moves the point off the curve while x stays the same.
		Ed448Core.SubtractSmall(ref state.Y, 1);
		Assert.Equal(0, Ed448Core.IsOnCurve(state));
		// A y of p or more is no field element: decoding refuses it.
		byte[] notBelowP = Enumerable.Repeat((byte)0xff, 57).ToArray();
		ExtendedPoint point = new ExtendedPoint();
		Assert.False(Ed448Core.DecodePoint(ref point, notBelowP));
	}

	static RSAParameters RsaKey() {
		// The BCL generates a fresh 1024-bit key on each call, so two calls give different keys.
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
			return rsa.ExportParameters(true);
	}

	[Fact]
	public void RsaOaepMatchesBouncyCastle() {
		RSAParameters key = RsaKey();
		// The same key is converted for BouncyCastle, so each side can decrypt what the other
		// encrypts.
		AsymmetricCipherKeyPair pair = DotNetUtilities.GetRsaKeyPair(key);
		RsaProvider rsa = new RsaProvider();
		rsa.ImportParameters(key);
		byte[] message = Encoding.ASCII.GetBytes("feed item");
		// MD5 with no label, and the default SHA-1 with a label.
		foreach (var (hash, label, digest) in new (string, byte[], IDigest)[] { ("MD5", null, new MD5Digest()), (null, Encoding.ASCII.GetBytes("label"), new Sha1Digest()) }) {
			OaepEncoding oaep = new OaepEncoding(new RsaEngine(), digest, label);
			// First the library decrypts with the private key what RsaProvider encrypted. Then,
			// after Init(true), it encrypts with the public key for RsaProvider to decrypt, so
			// both directions are checked.
			oaep.Init(false, pair.Private);
			// The OAEP flag is true and the same hash name fills both hash arguments.
			byte[] cipher = rsa.EncryptWithPadding(message, true, label, hash, hash);
			Assert.Equal(message, oaep.ProcessBlock(cipher, 0, cipher.Length));
			oaep.Init(true, pair.Public);
			cipher = oaep.ProcessBlock(message, 0, message.Length);
			Assert.Equal(message, rsa.DecryptWithPadding(cipher, true, label, hash, hash));
		}
	}

	[Fact]
	public void RsaPssSignatureVerifiesInBouncyCastle() {
		RSAParameters key = RsaKey();
		RsaProvider rsa = new RsaProvider();
		rsa.ImportParameters(key);
		byte[] message = Encoding.ASCII.GetBytes("feed item");
		// The salt length is passed as -1, and the verifier expects a 32-byte salt, the SHA-256
		// length, so verification only passes if -1 yields that length here.
		byte[] signature = rsa.SignHashPss(new SHA256Managed().ComputeHash(message), true, "SHA256", -1);
		PssSigner pss = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
		pss.Init(false, DotNetUtilities.GetRsaKeyPair(key).Public);
		// The verifier hashes the raw message itself, while the signer was given the finished
		// hash.
		pss.BlockUpdate(message, 0, message.Length);
		Assert.True(pss.VerifySignature(signature));
	}

	[Fact]
	public void RsaKeysImportAndExport() {
		// A key given by its private exponent alone replaces the primes of the key before it.
		RsaProvider rsa = new RsaProvider();
		rsa.ImportParameters(RsaKey());
		RSAParameters second = RsaKey();
		// Only the modulus, the public exponent and D are imported. Decryption therefore must not
		// use primes or CRT values left over from the first key.
		rsa.ImportParameters(new RSAParameters { Modulus = second.Modulus, Exponent = second.Exponent, D = second.D });
		byte[] message = Encoding.ASCII.GetBytes("feed item");
		using (RSACryptoServiceProvider bcl = new RSACryptoServiceProvider()) {
			bcl.ImportParameters(second);
			// The BCL encrypts with PKCS#1 v1.5 padding (false), and RsaProvider decrypts with the
			// OAEP flag also false.
			Assert.Equal(message, rsa.DecryptWithPadding(bcl.Encrypt(message, false), false, null, null, null));
		}
		// A generated 1024-bit key exports its modulus in 128 bytes, as the other fields, unsigned.
		Assert.Equal(128, new RsaProvider().ExportParameters(false).Modulus.Length);
		// A size fixed by a step of 0, as DES gives its key sizes.
		Assert.True(CryptoHelpers.IsValidKeySize(new[] { new KeySizes(64, 64, 0) }, 64));
	}
}
