// SQUARE: a number multiplied by itself.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TiZ : Xm {
		public TiZ() : base("SQUARE", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			return x * x;
		}
	}
}
