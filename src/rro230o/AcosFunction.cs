// ACOS: the arc cosine (radians) of a number; NULL outside -1..1.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class AcosFunction : ScalarFunction {
		public AcosFunction() : base("ACOS", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			double result = Math.Acos(x);
			// Math.Acos gives NaN for any input outside -1..1, so ACOS(2) returns null here, while
			// ACOS(1) returns 0 and ACOS(-1) returns about 3.1416.
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
