// ASIN: the arc sine (radians) of a number; NULL outside -1..1.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class AsinFunction : ScalarFunction {
		public AsinFunction() : base("ASIN", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			double result = Math.Asin(x);
			// Math.Asin gives NaN past either end of -1..1, which becomes null here; ASIN(1)
			// returns about 1.5708, while ASIN(1.5) returns null.
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
