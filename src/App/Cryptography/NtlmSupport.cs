// What NtlmAuthenticator uses: its message buffer and AV pairs, channel bindings, and the shared helpers it calls.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace App.Cryptography {
	/// <summary>Little-endian NTLM message: appends at the end, reads from a position, patches at an offset.</summary>
	class NtlmMessage {
		readonly MemoryStream bytes;
		int position;
		public NtlmMessage() {
			bytes = new MemoryStream();
		}
		public NtlmMessage(byte[] data) {
			bytes = new MemoryStream();
			bytes.Write(data, 0, data.Length);
		}
		void Put(long value, int count) {
			for (int i = 0; i < count; i++)
				bytes.WriteByte((byte)(value >> (8 * i)));
		}
		long Take(int count) {
			byte[] data = ReadBytes(count);
			long value = 0;
			for (int i = count - 1; i >= 0; i--)
				value = value << 8 | data[i];
			return value;
		}
		/// <summary>Writes the signature "NTLMSSP", then suffix and the closing NUL.</summary>
		internal void WriteSignature(string suffix) {
			WriteBytes(Encoding.ASCII.GetBytes("NTLMSSP" + suffix + "\0"));
		}
		internal void WriteByte(byte value) {
			bytes.WriteByte(value);
		}
		internal void WriteUInt8(int value) {
			bytes.WriteByte((byte)value);
		}
		internal void WriteUInt16(int value) {
			Put(value, 2);
		}
		internal void WriteUInt32(int value) {
			Put(value, 4);
		}
		internal void WriteUInt64(long value) {
			Put(value, 8);
		}
		internal void WriteBytes(byte[] data) {
			bytes.Write(data, 0, data.Length);
		}
		/// <summary>Overwrites a 16-bit value at offset.</summary>
		internal void PatchUInt16(int offset, int value) {
			byte[] buffer = bytes.GetBuffer();
			buffer[offset] = (byte)value;
			buffer[offset + 1] = (byte)(value >> 8);
		}
		/// <summary>Overwrites a 32-bit value at offset.</summary>
		internal void PatchUInt32(int offset, long value) {
			PatchUInt16(offset, (int)value & 0xffff);
			PatchUInt16(offset + 2, (int)(value >> 16) & 0xffff);
		}
		internal byte[] ToArray() {
			return bytes.ToArray();
		}
		/// <summary>Reads the NUL-terminated signature.</summary>
		internal string ReadSignature() {
			StringBuilder text = new StringBuilder();
			for (int value = ReadByte(); value != 0; value = ReadByte())
				text.Append((char)value);
			return text.ToString();
		}
		internal int ReadUInt32() {
			return (int)Take(4);
		}
		internal int ReadUInt16() {
			return (int)Take(2);
		}
		internal int ReadByte() {
			return ReadBytes(1)[0];
		}
		internal long ReadUInt64() {
			return Take(8);
		}
		internal byte[] ReadBytes(int count) {
			byte[] data = GetBytesAt(position, count);
			position += count;
			return data;
		}
		/// <summary>count bytes at offset; error when the message is shorter.</summary>
		internal byte[] GetBytesAt(int offset, int count) {
			if (offset < 0 || count < 0 || offset + count > bytes.Length)
				throw new NtlmException(0, "NTLM message too short: " + count + " bytes at " + offset + " of " + bytes.Length + ".");
			return PacketUtil.SubArray(bytes.GetBuffer(), offset, count);
		}
		internal int GetLength() {
			return (int)bytes.Length;
		}
		internal int GetPosition() {
			return position;
		}
		internal int GetRemaining() {
			return (int)bytes.Length - position;
		}
	}

	sealed class NtlmBuffer : NtlmMessage {
		public NtlmBuffer() {
		}
		public NtlmBuffer(byte[] data) : base(data) {
		}
	}

	/// <summary>One AV_PAIR of an NTLM target information list; id 0 ends the list.</summary>
	sealed class AvPair {
		internal readonly int Id;
		internal readonly byte[] Value;
		public AvPair(NtlmMessage message) {
			Id = message.ReadUInt16();
			Value = message.ReadBytes(message.ReadUInt16());
		}
		public AvPair(int id, byte[] value) {
			Id = id;
			Value = value;
		}
		public AvPair() : this(0, ConnectionBase.EmptyBytes) {
		}
		internal byte[] Encode() {
			NtlmBuffer buffer = new NtlmBuffer();
			buffer.WriteUInt16(Id);
			buffer.WriteUInt16(Value.Length);
			buffer.WriteBytes(Value);
			return buffer.ToArray();
		}
	}

	/// <summary>gss_channel_bindings_struct with no addresses and ApplicationData as the application data.</summary>
	sealed class ChannelBindingsBlob {
		internal byte[] ApplicationData = ConnectionBase.EmptyBytes;
		internal byte[] Encode() {
			NtlmBuffer buffer = new NtlmBuffer();
			for (int field = 0; field < 4; field++)
				buffer.WriteUInt32(0);
			buffer.WriteUInt32(ApplicationData.Length);
			buffer.WriteBytes(ApplicationData);
			return buffer.ToArray();
		}
	}

	sealed class HmacMd5 : HMACMD5 {
		public HmacMd5(byte[] key) : base(key) {
		}
	}

	/// <summary>An NTLM or crypto failure; an ErrorCodeException, so socket callers see its code.</summary>
	sealed class NtlmException : ErrorCodeException {
		public NtlmException(int code, string message) : base(code, message) {
		}
		public NtlmException(string message) : base(0, message) {
		}
		public NtlmException(Exception inner) : base(inner) {
		}
		public NtlmException(Exception inner, int code, string message) : base(inner, code, message) {
		}
	}

	partial class ErrorCodeException {
		public ErrorCodeException(string message) : this(0, message) {
		}
	}

	sealed partial class CharBuffer {
		internal CharBuffer Append(object value) {
			text.Append(value);
			return this;
		}
	}

	abstract partial class ConnectionBase {
		/// <summary>FIPS compliance mode: algorithms outside FIPS (MD5-based NTLMv2 among them) are refused.</summary>
		internal static bool FipsMode;
		/// <summary>Random generator kind: 2 asks for hash_drbg, anything else the platform's RNG.</summary>
		internal static int RandomGeneratorKind;
	}

	static partial class PacketUtil {
		/// <summary>Base64 or base64url text decoded.</summary>
		internal static byte[] DecodeBase64(string base64) {
			return Convert.FromBase64String(base64.Trim().Replace('-', '+').Replace('_', '/'));
		}
		internal static byte[] Concat(byte[] first, byte[] second) {
			byte[] joined = new byte[first.Length + second.Length];
			Buffer.BlockCopy(first, 0, joined, 0, first.Length);
			Buffer.BlockCopy(second, 0, joined, first.Length, second.Length);
			return joined;
		}
		internal static byte[] ToUtf8Bytes(string text) {
			return Encoding.UTF8.GetBytes(text);
		}
		internal static string Utf8String(byte[] data) {
			return Encoding.UTF8.GetString(data);
		}
		internal static string FormatHex32(int value) {
			return "0x" + value.ToString("X8");
		}
		/// <summary>Hex digits of data as bytes, upper or lower case.</summary>
		internal static byte[] ToHexBytes(byte[] data, bool upper) {
			return ToBytes(upper ? ToHex(data).ToUpperInvariant() : ToHex(data));
		}
		/// <summary>Hex digits of data as bytes, a space between groups of group bytes.</summary>
		internal static byte[] ToGroupedHexBytes(int group, byte[] data, bool upper) {
			StringBuilder text = new StringBuilder();
			for (int at = 0; at < data.Length; at += group)
				text.Append(at == 0 ? "" : " ").Append(ToHex(SubArray(data, at, Math.Min(group, data.Length - at))));
			return ToBytes(upper ? text.ToString().ToUpperInvariant() : text.ToString());
		}
	}

	static class ByteBuffer {
		/// <summary>Index of the first occurrence of pattern in data, -1 if none.</summary>
		internal static int IndexOf(byte[] data, byte[] pattern) {
			for (int at = 0; at <= data.Length - pattern.Length; at++)
				if (RegionMatches(data, at, pattern))
					return at;
			return -1;
		}
		internal static bool StartsWith(byte[] data, byte[] prefix) {
			return data.Length >= prefix.Length && RegionMatches(data, 0, prefix);
		}
		static bool RegionMatches(byte[] data, int at, byte[] pattern) {
			for (int i = 0; i < pattern.Length; i++)
				if (data[at + i] != pattern[i])
					return false;
			return true;
		}
	}

	static class AddressResolver {
		internal static string GetHostName() {
			return Dns.GetHostName();
		}
	}

	/// <summary>A time given in milliseconds since 1970, shown in UTC.</summary>
	sealed partial class FileTimeValue {
		readonly long milliseconds;
		public FileTimeValue(long milliseconds) {
			this.milliseconds = milliseconds;
		}
		public override string ToString() {
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds).ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'");
		}
	}
}
