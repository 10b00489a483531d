// ABS: the absolute value of a number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TWX : Xm {
		public TWX() : base("ABS", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return Math.Abs(x);
		}
	}
}
