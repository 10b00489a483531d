// NEGATE: a number with its sign changed.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TiT : Xm {
		public TiT() : base("NEGATE", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return -x;
		}
	}
}
