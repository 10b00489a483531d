// ASCII: the character code of the first character of a text; NULL for empty text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TWa : Xm {
		public TWa() : base("ASCII", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			string text = M.GetValueAsString(args[0], "");

			if (text.Length == 0) {
				return null;
			}
			return (int)text[0];
		}
	}
}
