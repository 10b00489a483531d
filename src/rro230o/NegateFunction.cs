// NEGATE: a number with its sign changed.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class NegateFunction : ScalarFunction {
		public NegateFunction() : base("NEGATE", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			return -x;
		}
	}
}
