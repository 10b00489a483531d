// ATAN: the arc tangent (radians) of a number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class AtanFunction : ScalarFunction {
		public AtanFunction() : base("ATAN", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			// Math.Atan maps every finite x into -pi/2..pi/2, so no NaN check follows; ATAN(1)
			// returns about 0.7854.
			return Math.Atan(x);
		}
	}
}
