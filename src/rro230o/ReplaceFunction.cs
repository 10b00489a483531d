// REPLACE(text, find, replacement): text with every occurrence of find (ignoring case) replaced.
namespace rro230o {
	using System;
	using System.Text.RegularExpressions;
	using EvdeFen.Sql;

	class ReplaceFunction : ScalarFunction {
		public ReplaceFunction() : base("REPLACE", 16, 3, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			// Any NULL argument makes the whole result NULL.
			if (IsNull(args[0]) || IsNull(args[1]) || IsNull(args[2])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "");
			string find = ValueConverter.GetValueAsString(args[1], "");
			// An empty search string would match between every pair of characters, so the text
			// comes back unchanged instead.
			if (find.Length == 0) {
				return text;
			}
			// The search text is escaped so it matches literally, and each $ is doubled so the
			// replacement is never read as a group reference; matching ignores case, so
			// REPLACE('Abc','a','x') gives 'xbc'.
			return Regex.Replace(text, Regex.Escape(find), ValueConverter.GetValueAsString(args[2], "").Replace("$", "$$"), RegexOptions.IgnoreCase);
		}
	}
}
