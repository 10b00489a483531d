// COT: the cotangent of an angle in radians; NULL where it is undefined.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CotFunction : ScalarFunction {
		public CotFunction() : base("COT", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			double result = 1 / Math.Tan(x);
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
