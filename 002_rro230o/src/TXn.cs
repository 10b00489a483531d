// COS: the cosine of an angle in radians.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXn : Xm {
		public TXn() : base("COS", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return Math.Cos(x);
		}
	}
}
