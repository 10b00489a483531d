// SQUARE: a number multiplied by itself.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class SquareFunction : ScalarFunction {
		public SquareFunction() : base("SQUARE", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			// NULL and DBNull return NULL. Any other value is converted, falling back to 0.
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			// The result is not limited: 1e200 overflows to positive infinity, and that is
			// returned as it is.
			return x * x;
		}
	}
}
