// MOD: the remainder of a division; NULL when dividing by zero.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaQ : Xm {
		public TaQ() : base("MOD", 8, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			double divisor = M.GetValueAsDouble(args[1], 0);
			if (divisor == 0) {
				return null;
			}
			return M.GetValueAsDouble(args[0], 0) % divisor;
		}
	}
}
