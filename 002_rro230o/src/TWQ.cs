// ATN2: the angle (radians) of the point (x, y); arguments are y, x.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TWQ : Xm {
		public TWQ() : base("ATN2", 8, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			return Math.Atan2(M.GetValueAsDouble(args[0], 0), M.GetValueAsDouble(args[1], 0));
		}
	}
}
