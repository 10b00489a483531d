// STARTSWITH: 1 when the first text starts with the second ignoring case, else 0.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tjl : Xm {
		public Tjl() : base("STARTSWITH", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return 0;
			}
			return M.GetValueAsString(args[0], "").StartsWith(M.GetValueAsString(args[1], ""), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
		}
	}
}
