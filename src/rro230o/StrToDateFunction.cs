// STRTODATE(text, format): a date read from text with a MySQL (%Y-%m-%d) or Java/.NET (yyyy-MM-dd) format; NULL when it does not match.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class StrToDateFunction : ScalarFunction {
		/// <summary>
		/// specifiers and patterns are parallel arrays: the letter at index k maps to patterns[k].
		/// For example, "%Y-%m-%d" becomes "yyyy-M-d".
		/// </summary>
		private const string specifiers = "YymcdeHkhIlisSfpbMaWTr";
		private static readonly string[] patterns = { "yyyy", "yy", "M", "M", "d", "d", "H", "H", "h", "h", "h", "m", "s", "s", "ffffff", "tt", "MMM", "MMMM",
			"ddd", "dddd", "H:m:s", "h:m:s tt" };

		public StrToDateFunction() : base("STRTODATE", 6, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string format = ValueConverter.GetValueAsString(args[1], "");
			if (format.IndexOf('%') >= 0) {
				TextBuilder pattern = new TextBuilder();
				for (int i = 0; i < format.Length; i++) {
					char c = format[i];
					// After a '%', i moves onto the next character. An unknown one, such as 'x' in
					// "%x", falls through to the branches below and is handled as a plain
					// character.
					int k = c == '%' && i + 1 < format.Length ? specifiers.IndexOf(format[++i]) : -1;
					if (k >= 0) {
						pattern.Append(patterns[k]);
					} else if (char.IsLetter(format[i]) || format[i] == '\'') {
						pattern.Append('\\').Append(format[i]);
					} else {
						pattern.Append(format[i]);
					}
				}
				format = pattern.ToString();
			} else {
				// A format with no '%' is treated as a Java pattern and converted.
				format = DateTimeValue.FromJavaPattern(format);
			}
			return DateTimeValue.ParseExact(ValueConverter.GetValueAsString(args[0], ""), format);
		}
	}
}
