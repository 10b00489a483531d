// Keys and small records of the certificate stores: private keys and their factory, the key list of
// CertificateManager, extensions, the PKCS#12 key derivation, RC4, and the file shims.
using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace App.Cryptography {
	/// <summary>A key pair (or its public half) by name: RSA, DSA, EC or EdDSA.</summary>
	sealed class NamedKeyPair {
		internal AsymmetricKeyParameter Private, Public;
		internal string Name = "";
		internal bool HasPrivateKey() {
			return Private != null;
		}
		internal void SetName(string name) {
			Name = name ?? "";
		}
		/// <summary>The public key: the one read, else the one the private key gives.</summary>
		internal AsymmetricKeyParameter GetPublic() {
			if (Public != null || Private == null)
				return Public;
			if (Private is RsaPrivateCrtKeyParameters) {
				RsaPrivateCrtKeyParameters rsa = (RsaPrivateCrtKeyParameters)Private;
				return new RsaKeyParameters(false, rsa.Modulus, rsa.PublicExponent);
			}
			if (Private is ECPrivateKeyParameters) {
				ECPrivateKeyParameters ec = (ECPrivateKeyParameters)Private;
				return new ECPublicKeyParameters(ec.AlgorithmName, ec.Parameters.G.Multiply(ec.D).Normalize(), ec.PublicKeyParamSet);
			}
			if (Private is DsaPrivateKeyParameters) {
				DsaPrivateKeyParameters dsa = (DsaPrivateKeyParameters)Private;
				return new DsaPublicKeyParameters(dsa.Parameters.G.ModPow(dsa.X, dsa.Parameters.P), dsa.Parameters);
			}
			if (Private is Ed25519PrivateKeyParameters)
				return ((Ed25519PrivateKeyParameters)Private).GeneratePublicKey();
			if (Private is Ed448PrivateKeyParameters)
				return ((Ed448PrivateKeyParameters)Private).GeneratePublicKey();
			throw new ErrorCodeException(289, "Unsupported key type.");
		}
		internal AsymmetricKeyHandle ToPrivateKeyHandle() {
			return new AsymmetricKeyHandle(Private);
		}
	}

	/// <summary>Named keys, in the order added.</summary>
	sealed class KeyCollection {
		readonly ObjectList keys = new ObjectList();
		internal NamedKeyPair Find(string name) {
			foreach (NamedKeyPair key in keys)
				if (key.Name == name)
					return key;
			return null;
		}
		internal void Remove(string name) {
			NamedKeyPair key = Find(name);
			if (key != null)
				keys.Remove(key);
		}
		internal void Add(NamedKeyPair key) {
			keys.Add(key);
		}
		internal bool HasKeys() {
			return keys.Count > 0;
		}
		internal NamedKeyPair LastKey() {
			return (NamedKeyPair)ListHelper.LastOrNull(keys);
		}
	}

	/// <summary>The numbers of a private key.</summary>
	abstract class AsymmetricKeyParams {
		internal abstract AsymmetricKeyParameter ToKey();
		protected static BcBigInteger Big(BigNumber value) {
			return new BcBigInteger(value.ToByteArray());
		}
	}

	sealed class RsaPrivateParams : AsymmetricKeyParams {
		readonly BigNumber n, e, d, p, q, dp, dq, qi;
		internal RsaPrivateParams(BigNumber n, BigNumber e, BigNumber d, BigNumber p, BigNumber q, BigNumber dp, BigNumber dq, BigNumber qi) {
			this.n = n; this.e = e; this.d = d; this.p = p; this.q = q; this.dp = dp; this.dq = dq; this.qi = qi;
		}
		internal override AsymmetricKeyParameter ToKey() {
			return new RsaPrivateCrtKeyParameters(Big(n), Big(e), Big(d), Big(p), Big(q), Big(dp), Big(dq), Big(qi));
		}
	}

	sealed class DsaPrivateParams : AsymmetricKeyParams {
		readonly BigNumber x, p, q, g;
		internal DsaPrivateParams(BigNumber x, BigNumber p, BigNumber q, BigNumber g) {
			this.x = x; this.p = p; this.q = q; this.g = g;
		}
		internal override AsymmetricKeyParameter ToKey() {
			return new DsaPrivateKeyParameters(Big(x), new DsaParameters(Big(p), Big(q), Big(g)));
		}
	}

	/// <summary>Makes private keys from their numbers.</summary>
	sealed class AsymmetricKeyFactory {
		internal AsymmetricKeyHandle CreatePrivateKey(AsymmetricKeyParams parameters) {
			return new AsymmetricKeyHandle(parameters.ToKey());
		}
	}

	/// <summary>A certificate extension: OID, value (the extnValue octets) and criticality.</summary>
	sealed class CertExtension {
		string oid = "";
		byte[] value = ConnectionBase.EmptyBytes;
		bool critical;
		public CertExtension() {
		}
		public CertExtension(string oid, byte[] value, bool critical) {
			this.oid = oid;
			this.value = value;
			this.critical = critical;
		}
		internal string GetOid() { return oid; }
		internal void SetOid(string value) { oid = value; }
		internal byte[] GetValue() { return value; }
		internal void SetValue(byte[] data) { value = data; }
		internal bool IsCritical() { return critical; }
		internal void SetCritical(bool value) { critical = value; }
	}

	/// <summary>A BIT STRING of named bits: Value the bytes, Encode() its DER (trailing zero bits left out).</summary>
	sealed class DerBitString {
		internal byte[] Value = ConnectionBase.EmptyBytes;
		internal byte[] Encode() {
			int length = Value.Length;
			while (length > 0 && Value[length - 1] == 0)
				length--;
			int unused = 0;
			while (length > 0 && unused < 7 && (Value[length - 1] >> unused & 1) == 0)
				unused++;
			return new Org.BouncyCastle.Asn1.DerBitString(PacketUtil.SubArray(Value, 0, length), unused).GetEncoded(Org.BouncyCastle.Asn1.Asn1Encodable.Der);
		}
	}

	/// <summary>
	/// The PKCS#12 key derivation (RFC 7292 B.2, BouncyCastle's generator): SetSalt the salt, SetHashName the hash name, SetPassword the password; DeriveKey(iterations, n) gives key bytes,
	/// DeriveIv(iterations, n) IV bytes. The password is a BMPString with its NUL terminator ("" the terminator alone); "\0"
	/// stands for no password at all (no bytes), the other form an empty password takes in PFX files.
	/// </summary>
	sealed class KeyDerivator {
		byte[] salt = ConnectionBase.EmptyBytes, password = ConnectionBase.EmptyBytes;
		string hashName = "SHA1";
		internal void SetSalt(byte[] value) {
			salt = value;
		}
		internal void SetHashName(string name) {
			hashName = name;
		}
		internal void SetPassword(string text) {
			password = text == "\0" ? ConnectionBase.EmptyBytes : PacketUtil.Encode((text ?? "") + "\0", "UTF-16BE");
		}
		internal byte[] DeriveKey(int iterations, int length) {
			return ((KeyParameter)Generator(iterations).GenerateDerivedParameters("AES", length * 8)).GetKey();
		}
		/// <summary>BouncyCastle derives the IV only along with a key: a one-byte key, left unused.</summary>
		internal byte[] DeriveIv(int iterations, int length) {
			return ((ParametersWithIV)Generator(iterations).GenerateDerivedParameters("AES", 8, length * 8)).GetIV();
		}
		Org.BouncyCastle.Crypto.Generators.Pkcs12ParametersGenerator Generator(int iterations) {
			Org.BouncyCastle.Crypto.Generators.Pkcs12ParametersGenerator generator = new Org.BouncyCastle.Crypto.Generators.Pkcs12ParametersGenerator(Org.BouncyCastle.Security.DigestUtilities.GetDigest(hashName));
			generator.Init(password, salt, iterations);
			return generator;
		}
	}

	static class Rc4Cipher {
		internal static byte[] Decrypt(byte[] data, byte[] key) {
			return CryptoHelpers.CreateSymmetricAlgorithm("rc4").CreateDecryptor(key, null).TransformFinalBlock(data, 0, data.Length);
		}
	}

	/// <summary>A file by path.</summary>
	sealed partial class FileHandle {
		readonly string path;
		public FileHandle(string path) {
			this.path = path;
		}
		internal bool FileExists() {
			return File.Exists(path);
		}
		internal string GetPath() {
			return path;
		}
		/// <summary>The last write time in ticks (UTC); 0 without the file.</summary>
		internal long LastWriteTime() {
			return FileExists() ? File.GetLastWriteTimeUtc(path).Ticks : 0;
		}
	}

	/// <summary>Writes a file: Write writes, Close closes.</summary>
	sealed class FileWriter {
		readonly FileStream stream;
		public FileWriter(string path) {
			stream = new FileStream(path, FileMode.Create, FileAccess.Write);
		}
		internal void Write(byte[] data) {
			stream.Write(data, 0, data.Length);
		}
		internal void Close() {
			stream.Close();
		}
	}
}
