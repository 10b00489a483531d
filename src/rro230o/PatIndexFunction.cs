// PATINDEX(pattern, text): the 1-based position of the first match of a LIKE pattern (% _ [set] [^set]) in text, 0 when none.
namespace rro230o {
	using System;
	using System.Text;
	using System.Text.RegularExpressions;
	using EvdeFen.Sql;

	class PatIndexFunction : ScalarFunction {
		public PatIndexFunction() : base("PATINDEX", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string pattern = ValueConverter.GetValueAsString(args[0], "");
			string text = ValueConverter.GetValueAsString(args[1], "");
			// A leading run of % removes the start anchor, and a trailing run removes the end
			// anchor. A % in the middle becomes .*. Example: "%ab_%" gives the regex "ab.", which
			// matches "xxabc" at index 2, so 3 is returned.
			string core = pattern.TrimStart('%');
			bool anyStart = core.Length < pattern.Length;
			string inner = core.TrimEnd('%');
			StringBuilder regex = new StringBuilder(anyStart ? "" : "^");
			for (int i = 0; i < inner.Length; i++) {
				char c = inner[i];
				// end is the ']' that closes a bracket set. If nothing lies between the brackets,
				// or there is no ']', the '[' is kept as a literal character.
				int end = c == '[' ? inner.IndexOf(']', i + 1) : -1;
				if (c == '%') {
					regex.Append(".*");
				} else if (c == '_') {
					regex.Append('.');
				} else if (end > i + 1) {
					string set = inner.Substring(i + 1, end - i - 1);
					// A leading ^ inside the set still negates it, and the rest of the set is
					// escaped.
					regex.Append('[').Append(set[0] == '^' ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Append(']');
					i = end;
				} else {
					regex.Append(Regex.Escape(c.ToString()));
				}
			}
			// The match must reach the end of the text only when no trailing % was trimmed.
			if (inner.Length == core.Length) {
				regex.Append('$');
			}
			Match match = Regex.Match(text, regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
			return match.Success ? match.Index + 1 : 0;
		}
	}
}
