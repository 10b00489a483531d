// RADIANS: converts degrees to radians.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tig : Xm {
		public Tig() : base("RADIANS", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return x * Math.PI / 180;
		}
	}
}
