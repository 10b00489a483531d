// REPLACE(text, find, replacement): text with every occurrence of find (ignoring case) replaced.
namespace rro230o {
	using System;
	using System.Text.RegularExpressions;
	using EvdeFen.Sql;

	class TiH : Xm {
		public TiH() : base("REPLACE", 16, 3, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1]) || q(args[2])) {
				return null;
			}
			string text = M.GetValueAsString(args[0], "");
			string find = M.GetValueAsString(args[1], "");
			if (find.Length == 0) {
				return text;
			}
			return Regex.Replace(text, Regex.Escape(find), M.GetValueAsString(args[2], "").Replace("$", "$$"), RegexOptions.IgnoreCase);
		}
	}
}
