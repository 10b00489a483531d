// SOUNDEX: the four-character Soundex code of a text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class SoundexFunction : ScalarFunction {
		/// <summary>
		/// This table is indexed by a letter's offset from 'A'. An entry of '0' is never appended
		/// after the first letter.
		/// </summary>
		private const string codes = "01230120022455012623010202";

		public SoundexFunction() : base("SOUNDEX", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "").ToUpperInvariant();
			TextBuilder result = new TextBuilder();
			int length = 0;
			char previous = '0';
			foreach (char c in text) {
				if (c < 'A' || c > 'Z') {
					continue;
				}
				char code = codes[c - 'A'];
				// The first letter is kept as itself. Later letters add their code only when it is
				// not '0' and differs from the previous code.
				if (length == 0) {
					result.Append(c);
					length++;
				} else if (code != '0' && code != previous) {
					result.Append(code);
					length++;
				}
				// H and W leave the previous code unchanged, so equal codes on either side of them
				// collapse into one.
				if (c != 'H' && c != 'W') {
					previous = code;
				}
				if (length == 4) {
					break;
				}
			}
			// Text with no letters A–Z gives "". Shorter results are padded with zeros, so "A2"
			// becomes "A200".
			return length == 0 ? "" : result.ToString().PadRight(4, '0');
		}
	}
}
