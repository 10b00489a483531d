// EngineUtil: the engine's static string and file helpers.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace rro230o {
	static partial class EngineUtil {
		/// <summary>The line separator put into multi-line messages.</summary>
		public static string NewLine = Environment.NewLine;

		/// <summary>The message of an error, falling back to its type name.</summary>
		public static string ErrorMessage(Exception e) { return string.IsNullOrEmpty(e.Message) ? e.GetType().Name : e.Message; }

		/// <summary>True when the text is null or empty.</summary>
		public static bool IsEmpty(string s) { return string.IsNullOrEmpty(s); }

		/// <summary>The key a property is looked up under in a property map.</summary>
		public static string LookupKey(string name) { return name.ToLowerInvariant(); }

		/// <summary>Equality ignoring case.</summary>
		public static bool EqualsIgnoreCase(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

		/// <summary>The value, or the default when the value is empty.</summary>
		public static string ValueOrDefault(string value, string defaultValue) { return IsEmpty(value) ? defaultValue : value; }

		/// <summary>A boolean setting: TRUE/YES/1/ON or FALSE/NO/0/OFF, else the default.</summary>
		public static bool ParseBool(string value, bool defaultValue) {
			if (IsEmpty(value)) return defaultValue;
			switch (value.Trim().ToUpperInvariant()) {
			case "TRUE": case "YES": case "1": case "ON": return true;
			case "FALSE": case "NO": case "0": case "OFF": return false;
			default: return defaultValue;
			}
		}

		/// <summary>Splits on a separator, dropping empty parts when asked.</summary>
		public static string[] Split(string value, bool dropEmpty, string separator) {
			return value.Split(new[] { separator }, dropEmpty ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
		}

		/// <summary>One part of a column name with its first letter in upper case.</summary>
		public static string Capitalize(string part) { return IsEmpty(part) ? part : char.ToUpperInvariant(part[0]) + part.Substring(1); }

		/// <summary>A feed title made into a table name: no brackets or quotes, white space collapsed to single spaces.</summary>
		public static string TitleToTableName(string title) { return Regex.Replace(Regex.Replace(title, "[\\[\\]\"`]", ""), @"\s+", " ").Trim(); }

		/// <summary>A file path joined onto a folder, unless the folder is empty or the path absolute.</summary>
		public static string CombinePath(string folder, string file) { return IsEmpty(folder) ? file : Path.Combine(folder, file); }

		/// <summary>The path a file URI names.</summary>
		public static string FileUriToPath(string uri) {
			if (uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return Uri.UnescapeDataString(new Uri(uri).LocalPath);
			return uri;
		}

		/// <summary>The bytes of a file.</summary>
		public static byte[] ReadFileBytes(OperationContext context, string path) { return File.ReadAllBytes(path); }

		/// <summary>Bytes decoded with the named encoding.</summary>
		public static string Decode(byte[] data, int offset, int length, string encoding) { return Encoding.GetEncoding(encoding).GetString(data, offset, length); }

		/// <summary>The encoding a byte order mark names, with the mark's length; "utf-8" without a mark.</summary>
		public static string DetectByteOrderMark(byte[] data, bool[] hasMark, int[] offset) {
			hasMark[0] = true;
			if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) { offset[0] = 3; return "utf-8"; }
			if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) { offset[0] = 2; return "utf-16"; }
			if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) { offset[0] = 2; return "utf-16BE"; }
			hasMark[0] = false;
			offset[0] = 0;
			return "utf-8";
		}

		/// <summary>Base64 content decoded to its UTF-8 text.</summary>
		public static string DecodeBase64(string content) { return Encoding.UTF8.GetString(Convert.FromBase64String(content.Trim())); }

		/// <summary>HTML content made parseable as XML: named entities become characters and void elements are closed.</summary>
		public static string HtmlToXml(string content) {
			content = Regex.Replace(content, @"&([a-zA-Z][a-zA-Z0-9]*);", m => m.Value == "&amp;" || m.Value == "&lt;" || m.Value == "&gt;" || m.Value == "&quot;" || m.Value == "&apos;"
				? m.Value : WebUtility.HtmlEncode(WebUtility.HtmlDecode(m.Value)));
			return Regex.Replace(content, @"<(br|hr|img|meta|link|input|area|base|col|param|source|wbr)\b([^>]*?)/?>", "<$1$2/>", RegexOptions.IgnoreCase);
		}

		/// <summary>XML content that arrives escaped, unescaped.</summary>
		public static string UnescapeXml(string content) { return WebUtility.HtmlDecode(content); }

		/// <summary>Copies attributes onto an item, keeping those it has unless overwrite is set.</summary>
		public static void CopyAttributes(OrderedMap source, AttributeItem target, bool overwrite) {
			OrderedMapKeys keys = source.GetKeys();
			while (keys.MoveNext()) {
				string name = (string)keys.GetKey();
				if (overwrite || target.Get(name) == null) target.Set(name, (string)source.Get(name));
			}
		}

		/// <summary>Formats with the invariant culture.</summary>
		public static string Format(string format, params object[] args) { return EngineErrors.Format(format, args); }

		/// <summary>A table name made safe as a file name.</summary>
		public static string ToFileName(string name) {
			foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
			return name;
		}

		/// <summary>Text as file data: its UTF-8 bytes in base64.</summary>
		public static string ToBase64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

		/// <summary>Text escaped for XML.</summary>
		public static string EscapeXml(string text) { return System.Security.SecurityElement.Escape(text); }

		/// <summary>The entries whose names match a "prefix*" pattern, named without the prefix.</summary>
		public static OrderedMap SelectByPrefix(OrderedMap all, string pattern) {
			string prefix = pattern.TrimEnd('*');
			OrderedMap matching = new OrderedMap();
			OrderedMapKeys keys = all.GetKeys();
			while (keys.MoveNext()) {
				string name = (string)keys.GetKey();
				if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.Length > prefix.Length) matching.Put(name.Substring(prefix.Length), all.Get(name));
			}
			return matching;
		}
	}
}
