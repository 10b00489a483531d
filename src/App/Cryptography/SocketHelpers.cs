// The parts of the shared string, byte, thread, buffer, error and setting helpers that ProxiedSocket and TcpConnection use.
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace App.Cryptography {
	static partial class PacketUtil {
		static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
		/// <summary>Null becomes "", and spaces around are dropped.</summary>
		internal static string Normalize(string text) {
			return text == null ? "" : text.Trim();
		}
		internal static string[] Split(string text, string separator, bool trim) {
			string[] parts = text.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
			if (trim)
				for (int i = 0; i < parts.Length; i++)
					parts[i] = parts[i].Trim();
			return Array.FindAll(parts, part => part.Length > 0);
		}
		/// <summary>One byte per character (ISO-8859-1), as protocol text goes on the wire.</summary>
		internal static byte[] ToBytes(string text) {
			return Latin1.GetBytes(text ?? "");
		}
		internal static string BytesToString(byte[] data) {
			return Latin1.GetString(data ?? ConnectionBase.EmptyBytes);
		}
		internal static string GetAscii(byte[] data, int offset, int count) {
			return Encoding.ASCII.GetString(data, offset, count);
		}
		internal static byte[] Encode(string text, string charset) {
			return DictionaryUtil.GetEncoding(charset).GetBytes(text ?? "");
		}
		/// <summary>Base64 text of data, as bytes.</summary>
		internal static byte[] ToBase64(byte[] data) {
			return ToBytes(Convert.ToBase64String(data));
		}
		/// <summary>Decodes a base64 token to a byte-per-character string; "" stays "".</summary>
		internal static string DecodeToken(string token) {
			return BytesToString(Convert.FromBase64String((token ?? "").Trim()));
		}
		internal static byte[] CopyBytes(byte[] data) {
			return data == null ? ConnectionBase.EmptyBytes : (byte[])data.Clone();
		}
		internal static bool BytesEqual(byte[] a, byte[] b) {
			if (a == null || b == null || a.Length != b.Length)
				return a == b;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}
		/// <summary>Same certificate: equal encodings, or equal DER after decoding a PEM or base64 form.</summary>
		internal static bool CertificatesMatch(byte[] a, byte[] b) {
			return BytesEqual(CertificateChecker.ToDer(a), CertificateChecker.ToDer(b));
		}
		internal static string HexByte(byte value) {
			return value.ToString("x2");
		}
		internal static string ToHex(byte[] data) {
			StringBuilder text = new StringBuilder();
			foreach (byte value in data ?? ConnectionBase.EmptyBytes)
				text.Append(HexByte(value));
			return text.ToString();
		}
		internal static byte[] FromHex(string hex) {
			hex = (hex ?? "").Replace(" ", "");
			byte[] data = new byte[hex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			return data;
		}
		/// <summary>Printable ASCII as is, other bytes as [hh].</summary>
		internal static string ToPrintable(byte[] data) {
			StringBuilder text = new StringBuilder();
			foreach (byte value in data ?? ConnectionBase.EmptyBytes)
				if (value >= 32 && value < 127)
					text.Append((char)value);
				else
					text.Append('[').Append(HexByte(value)).Append(']');
			return text.ToString();
		}
	}

	static partial class DictionaryUtil {
		internal static object CurrentThread() {
			return Thread.CurrentThread;
		}
		internal static string GetRemoteHost(Socket socket) {
			return ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
		}
		internal static int GetRemotePort(Socket socket) {
			return ((IPEndPoint)socket.RemoteEndPoint).Port;
		}
		internal static object GetValue(Hashtable table, string key) {
			return table[key];
		}
		internal static void PulseAll(object monitor) {
			lock (monitor)
				Monitor.PulseAll(monitor);
		}
		/// <summary>Waits on the monitor up to milliseconds; the lock is taken if the caller does not hold it.</summary>
		internal static void Wait(object monitor, int milliseconds) {
			lock (monitor)
				Monitor.Wait(monitor, Math.Max(0, milliseconds));
		}
		/// <summary>The host's address of the asked family (IPv6 or IPv4); error 101 when it has none.</summary>
		internal static IPAddress ResolveAddress(string host, bool ipv6) {
			IPAddress address;
			AddressFamily family = ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
			if (IPAddress.TryParse(host, out address) && address.AddressFamily == family)
				return address;
			foreach (IPAddress candidate in Dns.GetHostAddresses(host))
				if (candidate.AddressFamily == family)
					return candidate;
			throw new ErrorCodeException(101, "No " + (ipv6 ? "IPv6" : "IPv4") + " address for host " + host + ".");
		}
		internal static string ResolveHost(string host, bool ipv6) {
			return ResolveAddress(host, ipv6).ToString();
		}
	}

	static partial class SystemClock {
		/// <summary>Milliseconds since 1970 (UTC).</summary>
		internal static long CurrentTimeMillis() {
			return (DateTime.UtcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerMillisecond;
		}
	}

	sealed partial class GrowableByteBuffer {
		int limit;
		/// <summary>Caps the content; a write past it fails with error 0. 0 means no cap.</summary>
		internal void SetLimit(int value) {
			limit = value;
		}
		internal void Write(byte[] data, int offset, int count) {
			if (limit > 0 && bytes.Length + count > limit)
				throw new ErrorCodeException(0, "The data exceeds the limit of " + limit + " bytes.");
			bytes.Write(data, offset, count);
		}
		internal void Append(byte[] data) {
			Write(data, 0, data.Length);
		}
		/// <summary>Appends data[start..end).</summary>
		internal void AppendRange(byte[] data, int start, int end) {
			Write(data, start, end - start);
		}
		internal int Length() {
			return (int)bytes.Length;
		}
		internal byte ByteAt(int index) {
			return bytes.GetBuffer()[index];
		}
		internal void Clear() {
			bytes.SetLength(0);
		}
		internal byte[] ToArray() {
			return bytes.ToArray();
		}
		/// <summary>Bytes [start..end).</summary>
		internal byte[] Slice(int start, int end) {
			return PacketUtil.SubArray(bytes.GetBuffer(), start, end - start);
		}
		/// <summary>Drops bytes [start..end) and returns this buffer.</summary>
		internal GrowableByteBuffer RemoveRange(int start, int end) {
			byte[] rest = PacketUtil.SubArray(bytes.GetBuffer(), end, (int)bytes.Length - end);
			bytes.SetLength(start);
			bytes.Write(rest, 0, rest.Length);
			return this;
		}
		internal string GetString() {
			return PacketUtil.BytesToString(ToArray());
		}
		internal void SetText(string text) {
			Clear();
			Append(PacketUtil.ToBytes(text));
		}
	}

	partial class ErrorCodeException {
		public string GetDescription() {
			return Message;
		}
		/// <summary>The socket error code of ex (Windows numbering, such as 10061 for refused), else 0.</summary>
		public static int GetSocketErrorCode(Exception ex) {
			SocketException socketError = ex as SocketException;
			return socketError == null ? 0 : (int)socketError.SocketErrorCode;
		}
	}

	sealed partial class ConfigRequest {
		internal string GetName() {
			return Name;
		}
		internal long GetLong() {
			return long.Parse(GetValueText().Trim(), System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Base of the NTLM provider, with the runtime probes the socket classes use.</summary>
	abstract partial class NtlmProviderBase {
		/// <summary>Framework generation: 6 from .NET Framework 4.6 on (Array.Empty exists), 5 before; the major version on later runtimes.</summary>
		internal static int GetFrameworkGeneration() {
			if (Environment.Version.Major >= 5)
				return Environment.Version.Major;
			return typeof(Array).GetMethod("Empty") != null ? 6 : 5;
		}
		internal static string GetPlatformName() {
			return Environment.OSVersion.VersionString;
		}
	}

	static class HttpHeaderParser {
		public static string GetHeaderName(string line) {
			int colon = line.IndexOf(':');
			return (colon < 0 ? line : line.Substring(0, colon)).Trim();
		}
		public static string GetHeaderValue(string line) {
			int colon = line.IndexOf(':');
			return colon < 0 ? "" : line.Substring(colon + 1).Trim();
		}
	}

	static partial class HttpResponseReader {
		/// <summary>Most bytes one HTTP response line or read may hold: 16 MB.</summary>
		public static int GetDefaultLimit() {
			return 16 * 1024 * 1024;
		}
	}
}
