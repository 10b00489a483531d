// LTRIM: text without leading spaces (or the characters given as second argument).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Taa : Xm {
		public Taa() : base("LTRIM", 16, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			string characters = args.Length > 1 ? M.GetValueAsString(args[1], null) : " ";
			if (characters == null) {
				return null;
			}
			return M.GetValueAsString(args[0], "").TrimStart(characters.ToCharArray());
		}
	}
}
