// The parts of the shared string, array and stream helpers that XmlTextParser uses.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
namespace App.Cryptography {
	static partial class PacketUtil {
		/// <summary>A copy of length bytes from offset.</summary>
		internal static byte[] SubArray(byte[] data, int offset, int length) {
			byte[] copy = new byte[length];
			System.Array.Copy(data, offset, copy, 0, length);
			return copy;
		}
		/// <summary>Text from start up to, not including, end.</summary>
		internal static string SubstringRange(string text, int start, int end) {
			return text.Substring(start, end - start);
		}
		internal static string Tail(string text, int start) {
			return text.Substring(start);
		}
		internal static bool SameIgnoreCase(string a, string b) {
			return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
		}
		internal static bool HasNoText(string text) {
			return string.IsNullOrEmpty(text);
		}
		/// <summary>Parses hexadecimal digits.</summary>
		internal static long ParseHex(string hex) {
			return long.Parse(hex, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);
		}
		/// <summary>Decodes bytes with the named encoding.</summary>
		internal static string DecodeString(byte[] data, string encoding) {
			return DictionaryUtil.GetEncoding(encoding).GetString(data);
		}
	}
	static partial class DictionaryUtil {
		/// <summary>A reader over the stream in the named encoding; it closes the stream when closed.</summary>
		internal static System.IO.TextReader OpenReader(System.IO.Stream stream, string encoding) {
			return new System.IO.StreamReader(stream, GetEncoding(encoding));
		}
		/// <summary>A name .NET does not know falls back to UTF-8, as feeds declare all kinds of names.</summary>
		internal static System.Text.Encoding GetEncoding(string name) {
			try {
				return System.Text.Encoding.GetEncoding(name);
			} catch (System.ArgumentException) {
				return System.Text.Encoding.UTF8;
			}
		}
	}
	static partial class SystemClock {
		internal static void CopyArray(System.Array source, int sourceIndex, System.Array destination, int destinationIndex, int length) {
			System.Array.Copy(source, sourceIndex, destination, destinationIndex, length);
		}
	}
	static partial class ListHelper {
		/// <summary>The last element, or null for an empty list.</summary>
		internal static object LastOrNull(ObjectList list) {
			return list.Count == 0 ? null : list[list.Count - 1];
		}
	}
	/// <summary>Growable byte buffer.</summary>
	sealed partial class GrowableByteBuffer {
		readonly System.IO.MemoryStream bytes = new System.IO.MemoryStream();
		internal void AppendBytes(byte[] data) {
			bytes.Write(data, 0, data.Length);
		}
		internal void AppendByte(byte value) {
			bytes.WriteByte(value);
		}
	}
	/// <summary>Java-style tokenizer: splits text at any of the delimiter characters, skipping empty pieces.</summary>
	sealed partial class PathTokenizer {
		readonly string[] tokens;
		int next;
		public PathTokenizer(string text, string delimiters) {
			tokens = text.Split(delimiters.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
		}
		internal bool HasMoreTokens() {
			return next < tokens.Length;
		}
		internal string Next() {
			return tokens[next++];
		}
	}
}
