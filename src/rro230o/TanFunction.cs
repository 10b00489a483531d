// TAN: the tangent of an angle in radians.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TanFunction : ScalarFunction {
		public TanFunction() : base("TAN", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			return Math.Tan(x);
		}
	}
}
