// The shared helpers the certificate files use: PEM and base64 codecs, byte tests, platform switches, EccKey's curve and public key.
using System;
using System.Collections;
using System.Text;

namespace App.Cryptography {
	static partial class PacketUtil {
		internal static string[] Split(string text, string separator) {
			return text.Split(new[] { separator }, StringSplitOptions.None);
		}
		/// <summary>Hex (lower case) of count bytes from offset.</summary>
		internal static string ToHex(byte[] data, int offset, int count) {
			return ToHex(SubArray(data, offset, count));
		}
		/// <summary>The low length bytes of value, least significant first (so key usage flags become their bit string bytes).</summary>
		internal static byte[] IntToBytes(int value, int length) {
			byte[] bytes = new byte[length];
			for (int i = 0; i < length; i++, value >>= 8)
				bytes[i] = (byte)value;
			return bytes;
		}
		/// <summary>Whether data holds bytes other than printable ASCII and white space.</summary>
		internal static bool IsBinary(byte[] data) {
			foreach (byte value in data ?? ConnectionBase.EmptyBytes)
				if (value < 32 && value != 9 && value != 10 && value != 13 || value > 126)
					return true;
			return false;
		}
		/// <summary>Looks like text, not binary.</summary>
		internal static bool IsText(byte[] data) {
			return !IsBinary(data);
		}
		/// <summary>Whether data is one DER/BER SEQUENCE (with maybe bytes after it).</summary>
		internal static bool IsDerSequence(byte[] data) {
			return data != null && data.Length > 1 && data[0] == 0x30 && BerCodec.CheckEncoding(data, true);
		}
		/// <summary>Base64 text (as bytes) decoded.</summary>
		internal static byte[] FromBase64(byte[] base64) {
			return DecodeBase64(BytesToString(base64));
		}
		/// <summary>Text encodings by number: 1 base64, 2 hex, 8 URL-safe base64 without padding.</summary>
		internal static byte[] EncodeBytes(int format, byte[] data) {
			switch (format) {
				case 1: return ToBase64(data);
				case 2: return ToBytes(ToHex(data));
				case 8: return EncodeWithMode(14, data);
				default: throw new ErrorCodeException(202, "Unknown encoding format: " + format);
			}
		}
		internal static string Encode(int format, string text) {
			return BytesToString(EncodeBytes(format, ToUtf8Bytes(text)));
		}
		/// <summary>Decodes EncodeBytes' formats; base64 may come as PEM, its armour lines and white space are left out.</summary>
		internal static byte[] DecodeBytes(int format, byte[] data) {
			string text = BytesToString(data);
			switch (format) {
				case 1:
					StringBuilder body = new StringBuilder();
					foreach (string line in text.Split('\n'))
						if (!line.TrimStart().StartsWith("-----", StringComparison.Ordinal))
							body.Append(line.Trim());
					return Convert.FromBase64String(body.ToString());
				case 2: return FromHex(text.Trim());
				case 8:
					string padded = text.Trim().Replace('-', '+').Replace('_', '/');
					return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
				default: throw new ErrorCodeException(202, "Unknown encoding format: " + format);
			}
		}
		/// <summary>PEM: data in base64 lines of 64 between BEGIN and END label lines.</summary>
		internal static byte[] ToPem(byte[] data, string label) {
			string base64 = Convert.ToBase64String(data);
			StringBuilder text = new StringBuilder("-----BEGIN " + label + "-----\r\n");
			for (int at = 0; at < base64.Length; at += 64)
				text.Append(base64, at, Math.Min(64, base64.Length - at)).Append("\r\n");
			return ToBytes(text.Append("-----END " + label + "-----\r\n").ToString());
		}
		/// <summary>A registry store name with its %XX escapes decoded.</summary>
		internal static string UnescapeName(string name) {
			return Uri.UnescapeDataString(name);
		}
	}

	sealed partial class GrowableByteBuffer {
		/// <summary>Whether count bytes of a from aOffset equal those of b from bOffset.</summary>
		internal static bool RangeEquals(byte[] a, int aOffset, byte[] b, int bOffset, int count) {
			return aOffset >= 0 && bOffset >= 0 && aOffset + count <= a.Length && bOffset + count <= b.Length && PacketUtil.BytesEqual(PacketUtil.SubArray(a, aOffset, count), PacketUtil.SubArray(b, bOffset, count));
		}
	}

	partial class ErrorCodeException {
		/// <summary>Wraps another error under a new message, keeping its code.</summary>
		public ErrorCodeException(Exception inner, string message) : this(inner, inner is ErrorCodeException ? ((ErrorCodeException)inner).GetErrorCode() : 0, message) {
		}
	}

	abstract partial class ConnectionBase {
		/// <summary>Whether the Windows APIs are used where the platform has them.</summary>
		internal static bool UseNativeApi = true;
		/// <summary>Trust only the Root store when checking a chain on Windows without the native chain engine.</summary>
		internal static bool RootStoreOnly;
		internal static bool UseRootStoreOnly() {
			return RootStoreOnly;
		}
		/// <summary>Keeps the last native error as LastError.</summary>
		internal void RecordNativeError() {
			SetLastError(new System.ComponentModel.Win32Exception());
		}
	}

	sealed partial class EccKey {
		/// <summary>Sets the curve by OID.</summary>
		internal void SetCurve(string oid) {
			CurveOid = oid;
		}
		/// <summary>Computes the public key PublicKey from the private key PrivateKey of an Ed25519 or Ed448 key.</summary>
		internal void ComputePublicKey() {
			PublicKey = CurveOid == "1.3.101.112" ? new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(PrivateKey).GeneratePublicKey().GetEncoded() : new Org.BouncyCastle.Crypto.Parameters.Ed448PrivateKeyParameters(PrivateKey).GeneratePublicKey().GetEncoded();
		}
	}
}
