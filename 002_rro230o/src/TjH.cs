// TRIM: text without leading and trailing spaces (or the characters given as second argument).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TjH : Xm {
		public TjH() : base("TRIM", 16, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			string characters = args.Length > 1 ? M.GetValueAsString(args[1], null) : " ";
			if (characters == null) {
				return null;
			}
			return M.GetValueAsString(args[0], "").Trim(characters.ToCharArray());
		}
	}
}
