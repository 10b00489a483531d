// TAN: the tangent of an angle in radians.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TjY : Xm {
		public TjY() : base("TAN", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return Math.Tan(x);
		}
	}
}
