// pap: string helpers with the engine's rules: equality ignoring case, and substrings by begin and end index.

namespace rro230o {
	static partial class pap {
		public static bool Y(string a, string b) { return YW.sy(a, b); }

		/// <summary>The text from begin up to, not including, end.</summary>
		public static string d(string text, int begin, int end) { return text.Substring(begin, end - begin); }
	}
}
