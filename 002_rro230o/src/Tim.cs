// SIGN: -1, 0 or 1 by the sign of a number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tim : Xm {
		public Tim() : base("SIGN", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return (double)Math.Sign(x);
		}
	}
}
