// CEILING / CEIL: the smallest integer not less than a number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CeilingFunction : ScalarFunction {
		public CeilingFunction() : base("CEILING", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			return Math.Ceiling(x);
		}
	}
}
