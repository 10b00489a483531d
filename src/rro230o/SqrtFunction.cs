// SQRT: the square root of a number; NULL for negative numbers.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class SqrtFunction : ScalarFunction {
		public SqrtFunction() : base("SQRT", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			double result = Math.Sqrt(x);
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
