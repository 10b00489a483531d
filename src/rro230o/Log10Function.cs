// LOG10: the base-10 logarithm of a number; NULL for numbers <= 0.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Log10Function : ScalarFunction {
		public Log10Function() : base("LOG10", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			double result = x <= 0 ? double.NaN : Math.Log10(x);
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
