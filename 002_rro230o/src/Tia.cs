// SIN: the sine of an angle in radians.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tia : Xm {
		public Tia() : base("SIN", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return Math.Sin(x);
		}
	}
}
