// STRTODATE(text, format): a date read from text with a MySQL (%Y-%m-%d) or Java/.NET (yyyy-MM-dd) format; NULL when it does not match.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tjp : Xm {
		private const string specifiers = "YymcdeHkhIlisSfpbMaWTr";
		private static readonly string[] patterns = { "yyyy", "yy", "M", "M", "d", "d", "H", "H", "h", "h", "h", "m", "s", "s", "ffffff", "tt", "MMM", "MMMM",
			"ddd", "dddd", "H:m:s", "h:m:s tt" };

		public Tjp() : base("STRTODATE", 6, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			string format = M.GetValueAsString(args[1], "");
			if (format.IndexOf('%') >= 0) {
				paU pattern = new paU();
				for (int i = 0; i < format.Length; i++) {
					char c = format[i];
					int k = c == '%' && i + 1 < format.Length ? specifiers.IndexOf(format[++i]) : -1;
					if (k >= 0) {
						pattern.Fi(patterns[k]);
					} else if (char.IsLetter(format[i]) || format[i] == '\'') {
						pattern.Fi('\\').Fi(format[i]);
					} else {
						pattern.Fi(format[i]);
					}
				}
				format = pattern.ToString();
			} else {
				format = VW.J(format);
			}
			return VW.A(M.GetValueAsString(args[0], ""), format);
		}
	}
}
