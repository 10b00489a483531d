// LOG: the natural logarithm of a number, or its logarithm to the base given as second argument.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LogFunction : ScalarFunction {
		public LogFunction() : base("LOG", 8, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			if (args.Length > 1 && IsNull(args[1])) {
				return null;
			}
			double result = x <= 0 ? double.NaN : args.Length > 1 ? Math.Log(x, ValueConverter.GetValueAsDouble(args[1], 0)) : Math.Log(x);
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
