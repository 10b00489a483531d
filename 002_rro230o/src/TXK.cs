// CONTAINS: 1 when the first text contains the second ignoring case, else 0.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXK : Xm {
		public TXK() : base("CONTAINS", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return 0;
			}
			return M.GetValueAsString(args[0], "").IndexOf(M.GetValueAsString(args[1], ""), StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
		}
	}
}
