// StringHelper: string helpers with the engine's rules: equality ignoring case, and substrings by begin and end index.

namespace rro230o {
	static partial class StringHelper {
		/// <summary>The text from begin up to, not including, end.</summary>
		public static string Slice(string text, int begin, int end) { return text.Substring(begin, end - begin); }
	}
}
