// FLOOR: the largest integer not greater than a number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TmH : Xm {
		public TmH() : base("FLOOR", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return Math.Floor(x);
		}
	}
}
